/*
 * Runs the payment screen for a partial, split-bill charge of a table, using only the lines passed
 * in as selected products. On start it checks whether another terminal holds the table and, if
 * allowed, imports pending orders; each payment button (cash, card, DOJO card terminal, credit)
 * checks permissions and then funnels into Cobrar, which builds one FacturaDTO, optionally prints
 * a Bluetooth receipt with a fiscal QR and sends the charge to the backend. The numeric keyboard
 * and the confirmation dialog are awaited through TaskCompletionSource fields that the markup's
 * callbacks complete. The cobrando flag, the Entrega amount and the selected client are shared
 * state between these steps, and the parent learns the outcome through OnTerminar.
 */
using Maitre7.Shared.Models.DTOs;
using Maitre7Shared.Models.DTOs;
using PrivoLor.Services;
using PrivoLor.Helpers;
using Microsoft.AspNetCore.Components;
using PrivoLor.Components.Layout;
using PrivoLor.Platforms.Android;
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace PrivoLor.Components.Pages
{
    public partial class CobrosDivision : BaseComponentWithReintento
    {
        /// <summary>
        /// Client for the DOJO card terminal; only CobrarEnTarjetaConDojoAsync calls it.
        /// </summary>
        [Inject] private DojoIntentService DojoService { get; set; } = default!;

        #region Parámetros

        /// <summary>
        /// Table being charged; it is sent to the occupancy check, the order import, every invoice
        /// and the fallback navigation routes.
        /// </summary>
        [Parameter] public int MesaNumero { get; set; }
        /// <summary>
        /// Lines the customer pays for in this split; their ImporteLinea sum is the amount charged,
        /// and the same list is sent as invoice lines and printed.
        /// </summary>
        [Parameter] public List<PedidoDTO> ProductosSeleccionados { get; set; } = new();
        /// <summary>
        /// Receives true after a successful charge or a DOJO partial payment and false after a
        /// backend failure or an exception; early validation returns do not raise it.
        /// </summary>
        [Parameter] public EventCallback<bool> OnTerminar { get; set; }

        #endregion
        [Inject] private ILogger<Pedido> Logger { get; set; } = default!;

        #region Campos y estados
        private bool mostrarTecladoNumerico = false;
        /// <summary>
        /// Shop and terminal numbers read from preferences in OnInitializedAsync; used for the
        /// occupancy check and for DOJO and a-cuenta records, while Cobrar reads the preferences
        /// again for the invoice.
        /// </summary>
        private LocalyTpvDTO localyTpv = new();
        /// <summary>
        /// Set from the markup reference and passed to the base class after the first render so
        /// retries can show their dialog.
        /// </summary>
        private DialogReintento DialogReintento = null!;
        /// <summary>
        /// Cash handed over by the customer; 0 means no amount was typed, which skips the shortfall
        /// check and the change display.
        /// </summary>
        private double Entrega { get; set; } = 0;
        private string _modoTeclado = "";
        private string _tituloTeclado = "";
        /// <summary>
        /// Client chosen for a credit charge; 0 means none yet, so CobrarCredito opens the client
        /// dialog first.
        /// </summary>
        private double clienteSeleccionado = 0;
        private bool mostrarDialogoClientes = false;
        private bool mostrarDialogoTarjetas = false;
        /// <summary>
        /// True while a charge is running so the markup can block further actions; reset in the
        /// finally blocks.
        /// </summary>
        private bool cobrando = false;
        /// <summary>
        /// Starting value shown by the numeric keyboard when opened through OpenNumericKeyboard.
        /// </summary>
        private double? _valorInicialTeclado = null;
        private bool mostrarDialogoConfirmacion = false;
        /// <summary>
        /// Bridges the keyboard component back to code that awaits a value: OpenNumericKeyboard
        /// creates it, AceptarTeclado and CancelarTeclado complete it.
        /// </summary>
        private TaskCompletionSource<double?>? _tcsValorTeclado;
        /// <summary>
        /// Completed by ConfirmarAceptar or ConfirmarCancelar to answer the task returned by
        /// MostrarDialogoConfirmacionAsync.
        /// </summary>
        private TaskCompletionSource<bool>? confirmacionTcs;
        private string dialogoConfirmacionTitulo = "Confirmación";
        private string dialogoConfirmacionMensaje = "¿Desea imprimir un recibo para el cliente?";
        /// <summary>
        /// Tip from the last card confirmation; ConfirmarCobroTarjeta clears it to null before
        /// asking again.
        /// </summary>
        private double? propina = null;

        #endregion

        #region Propiedades computadas
        /// <summary>
        /// Recomputed on every read, so it follows any change to the selected list; it is not
        /// rounded here.
        /// </summary>
        private double TotalSeleccionados => ProductosSeleccionados.Sum(p => p.ImporteLinea);
        /// <summary>
        /// Accepted payment types come from the global configuration; the three flags below decode
        /// this value.
        /// </summary>
        private int tipoCobro => EstadoGlobalService.Configuracion.TipoCobroAceptado;

        /// <summary>
        /// Each accepted-type value enables a fixed set of methods: 0 enables all three, 1 to 3 one
        /// each, 4 to 6 two each; for example 5 allows cash and credit but not card.
        /// </summary>
        private bool PermitirEfectivo => tipoCobro is 0 or 1 or 4 or 5;
        private bool PermitirTarjeta => tipoCobro is 0 or 2 or 4 or 6;
        private bool PermitirCredito => tipoCobro is 0 or 3 or 5 or 6;


        /// <summary>
        /// Bluetooth printing needs both the RepetirFacturaCobro option or TicketBAI mode, and a
        /// stored printer; so whenever this returns true the invoice's RepetirFactura is also true.
        /// </summary>
        private bool DebeImprimirPorBT()
        {
            if (!(EstadoGlobalService.Configuracion
                .EstaActivo("RepetirFacturaCobro") || EstadoGlobalService.Configuracion.EsTbai))
                return false;

            // Either the MAC address or the printer name is enough; both blank means no Bluetooth
            // receipt.
            var mac = Preferences.Get("MacImpresora", "");
            var nombre = Preferences.Get("NombreImpresora", "");
            return !string.IsNullOrWhiteSpace(mac) || !string.IsNullOrWhiteSpace(nombre);
        }

        #endregion

        /// <summary>
        /// Runs once when the page opens: warns about weak WiFi, reads the terminal identity,
        /// checks table occupancy and imports pending orders.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            WifiAlert.AvisarSiSenalMala("CobrosDivision_OnInitialized");

            // Defaults are shop 1 and terminal 0 when the preferences were never stored.
            localyTpv = new LocalyTpvDTO
            {
                Local = Preferences.Get("CODIGOCOMANDERO_LOCAL", 1),
                NrTPV = Preferences.Get("CODIGOCOMANDERO_NRTPV", 0)
            };

            // 🔒 Mutex: si la mesa está siendo cobrada por otro TPV → redirigir a lista de mesas
            var terminalOcupante = await CargarConReintento<int>(
                () => MesaServicio.ObtenerTerminalOcupacionAsync(MesaNumero, localyTpv),
                null,
                nameof(OnInitializedAsync));

            // 0 means nobody holds the table; the same terminal number means this device holds it.
            // Example: this terminal is 2 and the service returns 3, so the user is warned and
            // sent away.
            if (terminalOcupante != 0 && terminalOcupante != localyTpv.NrTPV)
            {
                EstadoGlobalService.Notificar($"⚠️ Mesa abierta en este momento por el terminal {terminalOcupante}.", "error");
                // With no active salon the user returns to the table list for this table,
                // otherwise to the salon list; the return stops the order import.
                if (EstadoGlobalService.SalonActivo == 0)
                    NavigationManager.NavigateTo($"/listamesas/{MesaNumero}");
                else
                    NavigationManager.NavigateTo("/salones");
                return;
            }

            // The current waiter's Cajero code is passed to the import, which runs only when code
            // generation is allowed.
            if (EstadoGlobalService.PuedeGenerarCodigo)
            {
                var codigo = EstadoGlobalService.CamareroActual.Cajero;
                await PedidoServicio.ImportarPedidosDesdeClavePYCAsync(MesaNumero, localyTpv.Local, codigo);
            }
        }

        /// <summary>
        /// The retry dialog reference exists only after rendering, so it is handed to the base
        /// class on the first render.
        /// </summary>
        protected override void OnAfterRender(bool firstRender)
        {
            if (firstRender && DialogReintento != null)
            {
                EstablecerDialogReintento(DialogReintento);
            }
        }

        /// <summary>
        /// Shows change or the shortfall. Example: total 17.35 with 20 handed over gives "2.65 €";
        /// with 15 it gives "Falta: 2.35 €"; nothing when Entrega is 0.
        /// </summary>
        private string MostrarCambio()
        {
            if (Entrega == 0) return string.Empty;
            double cambio = Entrega - TotalSeleccionados;
            return cambio >= 0 ? $"{cambio:0.00} €" : $"Falta: {Math.Abs(cambio):0.00} €";
        }

        private void AbrirTeclado()
        {
            mostrarTecladoNumerico = true;
        }

        /// <summary>
        /// Completes any pending keyboard wait and stores the value as Entrega in every keyboard
        /// mode; ConfirmarCobroTarjeta overwrites Entrega afterwards for tips.
        /// </summary>
        private Task AceptarTeclado(double? valor)
        {
            mostrarTecladoNumerico = false;
            // TrySetResult does nothing on an already completed task, so keyboard openings through
            // AbrirTeclado, which create no new task, are harmless.
            _tcsValorTeclado?.TrySetResult(valor);

            if (valor.HasValue)
            {
                Entrega = valor.Value;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Null tells an awaiting caller the user cancelled, which ConfirmarCobroTarjeta treats as
        /// abandoning the charge.
        /// </summary>
        private Task CancelarTeclado()
        {
            mostrarTecladoNumerico = false;
            _tcsValorTeclado?.TrySetResult(null);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Common charge routine for every payment method. The tipoCobro and propina parameters
        /// hide the fields of the same name, so inside this method they are the arguments.
        /// </summary>
        private async Task Cobrar(string nombreCobro, short tipoCobro, int claveTarjeta = 0, double? propina = null, bool esDojo = false, string textoReciboDojo = "", bool imprimirTextoRecibo = true)
        {
            var sw = Stopwatch.StartNew();
            // Rounded to cents for the zero check and the invoice amount; a sum like 0.004 rounds
            // to 0 and is blocked.
            double total = Math.Round(TotalSeleccionados, 2);
            if (total == 0)
            {
                Logger.LogWarning("⛔(Div_Cobro_Bloqueado_TotalCero) Mesa:{Mesa} TipoCobro:{Tipo} Nombre:'{Nombre}'", MesaNumero, tipoCobro, nombreCobro);
                EstadoGlobalService.Notificar("No hay importe seleccionado para cobrar.", "info");
                return;
            }

            WifiAlert.AvisarSiSenalMala("CobrosDivision_Cobrar_" + nombreCobro);

            // The flag is set and rendered before any await so the buttons lock during printing
            // and the backend call; every return below still passes through finally.
            cobrando = true;
            StateHasChanged();
            try
            {
                // Computed once here so the invoice flags and the print branches agree.
                bool imprimirBluetooth = DebeImprimirPorBT();
                bool tieneVerifactu = EstadoGlobalService.Configuracion.TieneVerifactu;
                bool esTbai = EstadoGlobalService.Configuracion.EsTbai;
                // TicketBAI takes priority over Verifactu: with both set, no QR is prepared before
                // the charge.
                bool imprimirVerifactu = tieneVerifactu && !esTbai;

                // The card code 23 sends no cash handed or change, and only code 24 carries the
                // client. Because | binds tighter than &&, ActivadoImprimirProforma evaluates as
                // the proforma option AND (not Bluetooth OR Verifactu).
                var factura = new FacturaDTO
                {
                    NrMesa = MesaNumero,
                    LocalyTpv = new LocalyTpvDTO
                    {
                        Local = Preferences.Get("CODIGOCOMANDERO_LOCAL", 1),
                        NrTPV = Preferences.Get("CODIGOCOMANDERO_NRTPV", 0)
                    },
                    Camarero = EstadoGlobalService.CamareroActual?.Cajero ?? 1,
                    TipoCobro = tipoCobro,
                    ClaveTarjeta = claveTarjeta,
                    NombreCobro = nombreCobro,
                    ImporteFactura = total,
                    Entregado = tipoCobro == 23 ? 0 : this.Entrega,
                    CambioFactura = tipoCobro == 23 ? 0 : (this.Entrega - TotalSeleccionados),
                    Cliente = tipoCobro == 24 ? clienteSeleccionado : 0,
                    Lineas = ProductosSeleccionados,
                    Propina = propina,
                    RepetirFactura = EstadoGlobalService.Configuracion.EstaActivo("RepetirFacturaCobro") | esTbai,
                    ImpresoraBT = imprimirBluetooth,

                    // ✅ CLAVES para el backend:
                    EsDivisionMesa = true,
                    EsDojo = esDojo,
                    TextoReciboDojo = textoReciboDojo,
                    ImprimirTextoRecibo = imprimirTextoRecibo,
                    TieneMonitor = EstadoGlobalService.TieneMonitorCocina,
                    TieneVerifactu = tieneVerifactu,
                    ActivadoImprimirProforma = EstadoGlobalService.Configuracion
                        .EstaActivo("ImprimirNotaCobroProforma") && !imprimirBluetooth | tieneVerifactu,
                };

                // Logs the key invoice flags before any printing or backend call, so the later OK,
                // failure and end entries can be matched to it.
                Logger.LogInformation(
                    "💳(Div_Cobro_Inicio) Mesa:{Mesa} TipoCobro:{Tipo} Nombre:'{Nombre}' Total:{Total:0.00} BT:{BT} VF:{VF} Rep:{Rep} Lin:{Lin}",
                    factura.NrMesa, factura.TipoCobro, factura.NombreCobro, factura.ImporteFactura,
                    factura.ImpresoraBT, factura.TieneVerifactu, factura.RepetirFactura,
                    factura.Lineas?.Count ?? 0);

                // Verifactu path: the receipt is printed before the charge, using a QR prepared
                // for the invoice; failing to prepare or fetch it aborts without charging.
                if (imprimirBluetooth && factura.RepetirFactura && imprimirVerifactu)
                {
                    // ✅ Verifactu - preparar QR con timeout
                    var prepararResult = await MesaServicio.PrepararQrDivisionAsync(factura);
                    if (!prepararResult.Success)
                    {
                        EstadoGlobalService.Notificar(prepararResult.MensajeError ?? "No se pudo preparar el QR Verifactu.", "error");
                        return;
                    }
                    // The preparation returns a table number under which the QR is later fetched;
                    // it is stored on the invoice after printing.
                    int mesaParaQr = prepararResult.Valor;

                    // ✅ Esperar el QR con timeout de 60 segundos
                    // El VfCollectHostedService necesita algo de tiempo para:
                    // 1. Detectar la factura pendiente
                    // 2. Conectar con el motor de Verifactu
                    // 3. Generar y guardar el QR

                    EstadoGlobalService.Notificar("⏳ Esperando QR Verifactu...", "info");
                    // Polls the services for the QR of that table with the 60 second limit
                    // described above; an empty or blank result counts as a timeout.
                    string? qr = await FuncionesComunesHelper.EsperarYObtenerQrVFAsync(MesaServicio, Logger, mesaParaQr, factura.LocalyTpv.Local, 60, 3);

                    if (string.IsNullOrWhiteSpace(qr))
                    {
                        EstadoGlobalService.Notificar("⏳ Tiempo agotado esperando el QR Verifactu.", "error");
                        return;
                    }

                    // ✅ Imprimir con el QR obtenido
                    await ImprimirFacturaBtDesdeCobroDivisionAsync(factura, ProductosSeleccionados, qr);

                    // Set after printing so the charge request tells the backend which prepared QR
                    // this invoice belongs to.
                    factura.MesaFicticiaVF = mesaParaQr;
                }
                else if (imprimirBluetooth && factura.RepetirFactura && !imprimirVerifactu && !esTbai)
                {
                    // ✅ Sin Verifactu (ni TBAI) - imprimir directamente (sin QR)
                    await ImprimirFacturaBtDesdeCobroDivisionAsync(factura, ProductosSeleccionados, null);
                }

                // The charge itself; a Bluetooth print failure before this point does not stop it,
                // since the print helper catches its own errors.
                var resultado = await MesaServicio.CobrarFacturaDivisionAsync(factura);

                if (resultado.Success)
                {
                    // TicketBAI path: the QR exists only after the backend accepts the charge, so
                    // printing happens here, and a missing QR still leaves the charge recorded.
                    if (imprimirBluetooth && factura.RepetirFactura && esTbai)
                    {
                        // ✅ TBAI: el WebService confirma (y devuelve URL TBAI) en un paso asíncrono.
                        // El VfCollectHostedService cierra el pendiente local en segundo plano y desaparece.
                        // Para imprimir el QR es imprescindible leerlo de FacturaVF.VfUrl (no de la URL directa).
                        var qrTbai = await EsperarQrFiscalTbaiBtDivisionAsync(factura);
                        if (string.IsNullOrWhiteSpace(qrTbai))
                        {
                            EstadoGlobalService.Notificar(
                                "⚠️ Cobro parcial realizado, pero no se obtuvo QR TicketBAI para impresión BT.",
                                "info");
                        }
                        else
                        {
                            await ImprimirFacturaBtDesdeCobroDivisionAsync(factura, ProductosSeleccionados, qrTbai);
                        }
                    }


                    Logger.LogInformation("✅(Div_Cobro_OK) Mesa:{Mesa} TipoCobro:{Tipo} Nombre:'{Nombre}' ms:{Ms}",
                        factura.NrMesa, factura.TipoCobro, factura.NombreCobro, sw.ElapsedMilliseconds);
                    EstadoGlobalService.Notificar("✅ Pago parcial registrado con éxito", "success");
                    // The parent closes or refreshes the split view; success is reported only
                    // after any printing finished.
                    await OnTerminar.InvokeAsync(true);
                }
                else
                {
                    Logger.LogError("❌(Div_Cobro_Fallo) Mesa:{Mesa} TipoCobro:{Tipo} Nombre:'{Nombre}' Error:{Error} ms:{Ms}",
                        factura.NrMesa, factura.TipoCobro, factura.NombreCobro, resultado.MensajeError ?? "(sin detalle)", sw.ElapsedMilliseconds);
                    EstadoGlobalService.Notificar(resultado.MensajeError, "error");
                    // On a backend refusal the user is sent to the table's total page and the
                    // parent is told the charge failed.
                    NavigationManager.NavigateTo($"/total/{MesaNumero}");
                    await OnTerminar.InvokeAsync(false);
                }
            }
            catch (Exception ex)
            {
                // Exceptions also report failure to the parent but, unlike a refusal, do not
                // navigate.
                Logger.LogError(ex, "❌(Div_Cobro_Exception) Mesa:{Mesa} TipoCobro:{Tipo} Nombre:'{Nombre}' Msg:{Msg}",
                    MesaNumero, tipoCobro, nombreCobro, ex.Message);
                EstadoGlobalService.Notificar("❌ Error en cobro: " + ex.Message, "error");
                await OnTerminar.InvokeAsync(false);
            }
            finally
            {
                // The end entry is logged for every outcome, including the early validation
                // returns inside try.
                sw.Stop();
                Logger.LogInformation("🏁(Div_Cobro_Fin) Mesa:{Mesa} ms:{Ms}", MesaNumero, sw.ElapsedMilliseconds);

                cobrando = false;
                StateHasChanged();
            }

        }




        /// <summary>
        /// Cash charge: needs the terminal's accepted types to include cash and the user not to
        /// hold the NoCobroEfectivo restriction.
        /// </summary>
        private async Task CobrarEfectivo()
        {
            if (!PermitirEfectivo)
            {
                EstadoGlobalService.Notificar("⚠️ Terminal sin permiso de cobro en efectivo.", "error");
                return;
            }
            if (EstadoGlobalService.TienePermiso("NoCobroEfectivo"))
            {
                EstadoGlobalService.Notificar("No tienes permiso para cobrar en efectivo.", "error");
                return;
            }

            // A typed amount below the total blocks the charge. Example: total 12 with 10 handed
            // over warns "Faltan 2.00 €". An Entrega of 0 skips this and charges the exact total.
            if (Entrega < TotalSeleccionados && Entrega != 0)
            {
                double falta = TotalSeleccionados - Entrega;
                EstadoGlobalService.Notificar($"⚠️ Faltan {falta:0.00} € para completar el pago.", "error");
                return;
            }

            // Cash is sent as type 12 under the name CAJA.
            await Cobrar("CAJA", 12);
        }

        /// <summary>
        /// Card charge: after the permission checks at least one configured card is needed; DOJO
        /// terminals charge directly, others open the card picker that calls ConfirmarCobroTarjeta.
        /// </summary>
        private async Task CobrarEnTarjeta()
        {
            if (!PermitirTarjeta)
            {
                EstadoGlobalService.Notificar("⚠️ Terminal sin permiso de cobro con tarjeta.", "error");
                return;
            }
            if (EstadoGlobalService.TienePermiso("NoCobroTarjeta"))
            {
                EstadoGlobalService.Notificar("No tienes permiso para cobrar con tarjeta.", "error");
                return;
            }

            if (EstadoGlobalService.Tarjetas is null || !EstadoGlobalService.Tarjetas.Any())
            {
                EstadoGlobalService.Notificar("⚠️ No hay tarjetas disponibles para el cobro.", "error");
                return;
            }

            // On a DOJO terminal the card picker is never shown.
            if (EstadoGlobalService.EsTerminalDojo)
            {
                await CobrarEnTarjetaConDojoAsync();
            }
            else
            {
                mostrarDialogoTarjetas = true;
            }
        }

        /// <summary>
        /// Charges the selected total on the DOJO terminal first, then records it through Cobrar,
        /// or as an a-cuenta line when DOJO reports a partial split payment.
        /// </summary>
        private async Task CobrarEnTarjetaConDojoAsync()
        {
            mostrarDialogoTarjetas = false;
            cobrando = true;
            StateHasChanged();

            try
            {
                // The card used is the configured one whose key matches the DOJO card key; without
                // it nothing is charged.
                var tarjeta = EstadoGlobalService.Tarjetas.FirstOrDefault(t => t.Clave == EstadoGlobalService.ClaveTarjetaDojo);
                if (tarjeta is null)
                {
                    EstadoGlobalService.Notificar("❌ No se ha encontrado la tarjeta DOJO configurada.", "error");
                    return;
                }

                // DOJO takes whole cents. Example: 12.34 becomes 1234; a negative total such as
                // -5.00 becomes -500 and is sent as a refund.
                int totalCentimos = (int)Math.Round(TotalSeleccionados * 100);
                bool esDevolucion = TotalSeleccionados < 0;

                var resultadoDojo = await DojoService.CobrarAsync(EstadoGlobalService.AppDojo, totalCentimos, esDevolucion);

                if (resultadoDojo.Estado != DojoEstado.Exito)
                {
                    if (resultadoDojo.Estado == DojoEstado.Cancelado)
                        EstadoGlobalService.Notificar("⚠️ DOJO: Cobro cancelado por el usuario.", "info");
                    else
                        EstadoGlobalService.Notificar("❌ DOJO: " + resultadoDojo.Detalle, "error");
                    return;
                }

                // A split bill that DOJO did not complete is not invoiced: the amount collected
                // becomes a negative line on the table's account and the parent is told success.
                if (resultadoDojo.SplitBill && !resultadoDojo.PagoCompleto && resultadoDojo.TotalCobrado > 0)
                {
                    EstadoGlobalService.Notificar("ℹ️ DOJO: Pago parcial registrado como entrega a cuenta.", "info");
                    await InsertarLineaACuentaAsync(resultadoDojo.TotalCobrado, resultadoDojo.Propina);
                    await OnTerminar.InvokeAsync(true);
                    return;
                }

                // A full DOJO payment is invoiced as a card charge with DOJO's tip and without
                // printing receipt text. Cobrar resets cobrando in its own finally, and this
                // method's finally resets it again.
                await Cobrar(tarjeta.Descripcion ?? "TARJETA", 23, tarjeta.Clave, resultadoDojo.Propina, esDojo: true, textoReciboDojo: "", imprimirTextoRecibo: false);
            }
            catch (Exception ex)
            {
                EstadoGlobalService.Notificar("❌ Error en cobro con DOJO: " + ex.Message, "error");
            }
            finally
            {
                // Runs also after the early returns for a missing card or a failed or cancelled
                // DOJO payment.
                cobrando = false;
                StateHasChanged();
            }
        }



        /// <summary>
        /// Opens the confirmation dialog and returns a task that completes only when the user
        /// answers.
        /// </summary>
        private Task<bool> MostrarDialogoConfirmacionAsync(string titulo, string mensaje)
        {
            confirmacionTcs = new TaskCompletionSource<bool>();
            dialogoConfirmacionTitulo = titulo;
            dialogoConfirmacionMensaje = mensaje;
            mostrarDialogoConfirmacion = true;
            StateHasChanged();
            return confirmacionTcs.Task;
        }

        /// <summary>
        /// Accept and cancel both close the dialog before completing the task, then re-render
        /// through the dispatcher.
        /// </summary>
        private async Task ConfirmarAceptar()
        {
            mostrarDialogoConfirmacion = false;
            // SetResult, unlike the TrySetResult used for the keyboard, throws if the task is
            // already complete, so each opening expects exactly one answer.
            confirmacionTcs?.SetResult(true);
            await InvokeAsync(StateHasChanged);
        }

        private async Task ConfirmarCancelar()
        {
            mostrarDialogoConfirmacion = false;
            confirmacionTcs?.SetResult(false);
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Called by the card picker with the chosen card key; cards flagged with tip ask for the
        /// amount paid before charging.
        /// </summary>
        private async Task ConfirmarCobroTarjeta(int claveTarjeta)
        {
            mostrarDialogoTarjetas = false;

            var tarjeta = EstadoGlobalService.Tarjetas.FirstOrDefault(t => t.Clave == claveTarjeta);
            string nombre = tarjeta?.Descripcion ?? "TARJETA";
            double importeFinal = TotalSeleccionados;
            propina = null;

            // Only a card with Propina equal to 1 prompts for a tip; other cards charge the exact
            // total with no tip.
            if (tarjeta?.Propina == 1)
            {
                double? valorTeclado;
                // Repeats until the amount is at least the total. Example: total 30, typing 28
                // warns and asks again, typing 35 continues.
                do
                {
                    valorTeclado = await OpenNumericKeyboard(
                        $"Introduce propina para {nombre} (Total: {importeFinal:0.00} €)",
                        "propina",
                        importeFinal
                    );

                    // Cancelling the keyboard abandons the card charge entirely.
                    if (valorTeclado == null)
                        return;

                    if (valorTeclado < importeFinal)
                    {
                        EstadoGlobalService.Notificar($"⚠️ El importe ingresado ({valorTeclado:0.00} €) es inferior al total de la cuenta ({importeFinal:0.00} €).", "error");
                    }
                } while (valorTeclado < importeFinal);

                // The amount typed is kept as handed over and the excess is the tip: 35 on a 30
                // total gives a tip of 5.
                Entrega = valorTeclado.Value;
                propina = valorTeclado.Value - importeFinal;
            }

            // Cards are sent as type 23, so the invoice ignores Entrega and change even when a tip
            // was typed.
            await Cobrar(nombre, 23, claveTarjeta, propina, textoReciboDojo: "");
        }

        /// <summary>
        /// Sets up the keyboard's mode, title and start value and returns a task that
        /// AceptarTeclado or CancelarTeclado completes.
        /// </summary>
        private Task<double?> OpenNumericKeyboard(string titulo, string modo, double? valorInicial)
        {
            _modoTeclado = modo;
            _tituloTeclado = titulo;
            _valorInicialTeclado = valorInicial;

            // A new task per opening, so an earlier completed wait cannot answer this one.
            _tcsValorTeclado = new TaskCompletionSource<double?>();
            mostrarTecladoNumerico = true;
            StateHasChanged();

            return _tcsValorTeclado.Task;
        }

        /// <summary>
        /// Credit charge: requires the CobroCreditos permission, then a chosen client; the client
        /// dialog continues through OnClienteSeleccionado.
        /// </summary>
        private async Task CobrarCredito()
        {
            if (!EstadoGlobalService.TienePermiso("CobroCreditos"))
            {
                EstadoGlobalService.Notificar("No tienes permiso para cobrar a crédito.", "error");
                return;
            }
            // With no client yet the dialog opens and nothing is charged until a client is chosen.
            if (clienteSeleccionado == 0)
            {
                mostrarDialogoClientes = true;
                return;
            }
            await Cobrar("CREDITO", 24);
        }

        /// <summary>
        /// Stores the chosen client and immediately charges on credit, type 24, which puts the
        /// client on the invoice.
        /// </summary>
        private async Task OnClienteSeleccionado(double cliente)
        {
            clienteSeleccionado = cliente;
            mostrarDialogoClientes = false;
            await Cobrar("CREDITO", 24);
        }

        private Task CancelarSeleccionCliente()
        {
            mostrarDialogoClientes = false;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Builds the receipt text for the selected lines and sends it to the stored Bluetooth
        /// printer; errors are logged and notified but never rethrown, so callers continue.
        /// </summary>
        private async Task ImprimirFacturaBtDesdeCobroDivisionAsync(FacturaDTO factura,
                                                                List<PedidoDTO> lineasSeleccionadas,
                                                                string? qrVF)
        {
            try
            {
                // Marks the invoice as a split so the generated receipt reflects it.
                factura.EsDivisionMesa = true;

                // Any stored format other than "80" gives the narrower layout; with no preference
                // stored the 80 layout is used.
                bool formato80 = Preferences.Get("FormatoImpresion", "80") == "80";
                var texto = await FacturaPrinterService.GenerarFacturaAsync(
                    factura.NrMesa,
                    factura.LocalyTpv,
                    formato80,
                    factura,
                    lineasSeleccionadas,
                    qrVF);

                string mac = Preferences.Get("MacImpresora", "");
                string nombre = Preferences.Get("NombreImpresora", "");

                // The helper reports success as a boolean; the message then also distinguishes a
                // receipt with a QR from one without.
                bool impreso = await FuncionesComunesHelper.ImprimirBtAsync(texto, mac, nombre, ImpresoraBluetoothService, EstadoGlobalService, Logger, factura.NrMesa);


                EstadoGlobalService.Notificar(
                    impreso
                        ? (qrVF == null ? "🧾 Factura parcial (división) impresa por Bluetooth" : "🧾 Factura parcial Verifactu (división) impresa por Bluetooth")
                        : "❌ No se pudo imprimir por Bluetooth.",
                    impreso ? "success" : "error");
            }
            catch (Exception e)
            {
                Logger.LogError(e, "🖨️ Error imprimiendo división por BT. Mesa:{Mesa}", factura.NrMesa);
                EstadoGlobalService.Notificar("❌ Error al imprimir por Bluetooth.", "error");
            }
        }

        /// <summary>
        /// Gets the TicketBAI QR after the charge: a direct read first, then the shared polling
        /// helper if that is blank.
        /// </summary>
        private async Task<string> EsperarQrFiscalTbaiBtDivisionAsync(FacturaDTO factura)
        {
            // The QR is looked up by the real table number here, not a prepared one as in the
            // Verifactu path.
            var qrDirecto = await MesaServicio.ObtenerQrVFAsync(factura.NrMesa, factura.LocalyTpv.Local);
            if (!string.IsNullOrWhiteSpace(qrDirecto))
                return qrDirecto!;

            EstadoGlobalService.Notificar("⏳ Esperando QR TicketBAI...", "info");
            // Same polling helper as the Verifactu path, with 45 in place of 60; a blank result
            // leaves Cobrar printing nothing.
            return await FuncionesComunesHelper.EsperarYObtenerQrVFAsync(MesaServicio, Logger, factura.NrMesa, factura.LocalyTpv.Local, 45, 3);
        }

        /// <summary>
        /// Records money collected by DOJO without an invoice as a negative line on the table so
        /// the remaining balance drops. Example: 12.50 collected becomes a line of -12.50.
        /// </summary>
        private async Task InsertarLineaACuentaAsync(double totalCobrado, double propina)
        {
            // Quantity 0 with price and amount both equal to the negated collected sum rounded to
            // cents, carrying DOJO's tip.
            var lineaPago = new PedidoDTO
            {
                CodigoProducto = 999999999970,
                Nombre = "A cuenta en tarjeta",
                Cantidad = 0,
                PrecioUnitario = Math.Round(totalCobrado * -1, 2),
                ImporteLinea = Math.Round(totalCobrado * -1, 2),
                Tipo = "E",
                Grupo = 0,
                TipoIVA = 0,
                NrMesa = MesaNumero,
                NrTienda = localyTpv.Local,
                Propina = propina
            };
            await MesaServicio.InsertarLineaACuentaAsync(lineaPago);
        }

        /// <summary>
        /// Sends the DOJO transaction details for the current terminal and table to the services.
        /// </summary>
        private async Task RegistrarOperacionDojoAsync(DojoCobroResultado resultadoDojo)
        {
            // When DOJO returns no operation date the device's current local time is stored
            // instead.
            var operacion = new OperacionDojoDTO
            {
                NrTienda = localyTpv.Local,
                NrTPV = localyTpv.NrTPV,
                NrMesa = MesaNumero,
                IdentificadorRTS = resultadoDojo.IdentificadorRTS,
                CodigoAutorizacion = resultadoDojo.CodigoAutorizacion,
                NumeroOperacionBanco = resultadoDojo.IdTransaccion,
                FechaOperacion = resultadoDojo.FechaOperacion ?? DateTime.Now,
                DatosExtras = resultadoDojo.RawData
            };
            await MesaServicio.RegistrarOperacionDojoAsync(operacion);
        }

    }
}
