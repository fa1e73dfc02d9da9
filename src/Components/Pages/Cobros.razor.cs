using Maitre7.Shared.Models.DTOs;
using Maitre7Shared.Models.DTOs;
using PrivoLor.Components.Layout;
using PrivoLor.Helpers;
using PrivoLor.Platforms.Android;
using PrivoLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;

namespace PrivoLor.Components.Pages
{
    [Route("/cobros/{MesaNumero:int}/{ClienteCodigo:double}")]
    public partial class Cobros : PrivoLor.Helpers.BaseComponentWithReintento
    {
        /// <summary>
        /// Table being charged, taken from the route; every service call on this page uses it
        /// together with localyTpv.
        /// </summary>
        [Parameter] 
        public int MesaNumero { get; set; }
        /// <summary>
        /// Client code from the route; 0 means no client yet, and CobrarCredito then opens the
        /// client picker instead of charging. OnClienteSeleccionado overwrites it with the picked
        /// code.
        /// </summary>
        [Parameter] 
        public double ClienteCodigo { get; set; }

        /// <summary>
        /// Local and terminal pair sent with most service calls; OnInitializedAsync rebuilds it
        /// from Preferences before any network call.
        /// </summary>
        private LocalyTpvDTO localyTpv = new();
        /// <summary>
        /// Loading flag. It is set only after the occupancy check and cleared once the table is
        /// occupied. An invalid session returns without clearing it.
        /// </summary>
        private bool cargando = false;
        /// <summary>
        /// Busy flag for a charge in progress; every charge method resets it in its finally block,
        /// including on early returns.
        /// </summary>
        private bool cobrando = false;
        private bool mostrarDialogoTarjetas = false;

        // ✅ DIÁLOGO CIO para clientes (crédito)
        private bool mostrarDialogoClientes = false;
        private double clienteSeleccionadoTmp = 0;

        // ✅ Controles para el DialogConfirmacion
        private bool mostrarDialogoConfirmacion = false;
        private string dialogoConfirmacionTitulo = "Confirmación";
        private string dialogoConfirmacionMensaje = "¿Desea imprimir un recibo para el cliente?";

        /// <summary>
        /// Component reference filled by the markup; OnAfterRender passes it to the base class so
        /// the retry wrappers can show it.
        /// </summary>
        private DialogReintento DialogReintento;

        [Inject]
        private ILogger<Pedido> Logger { get; set; } = default!;

        [Inject]
        private NavigationManager NavigationManager { get; set; }
        [Inject]
        private WifiAlertService WifiAlert { get; set; }
        [Inject]
        private IWifiInfoService WifiInfoService { get; set; }
        [Inject]
        private IImpresoraBluetoothService ImpresoraBluetoothService { get; set; }
        [Inject]
        private IFacturaPrinterService FacturaPrinterService { get; set; }

        /// <summary>
        /// Printed-invoice marker for the table; 0 stops the page in OnInitializedAsync unless the
        /// invoice is reprinted at charge time.
        /// </summary>
        private int impresoFactura = 0;
        private int numeroFactura = 0;
        /// <summary>
        /// Amount pending on the table, loaded in OnInitializedAsync. Every charge path first
        /// rounds it to cents and refuses 0. Negative values pass, and the esDojo card path treats
        /// them as a refund.
        /// </summary>
        private double TotalPedido = 0;
        /// <summary>
        /// Cash tendered. It stays 0 until the keypad is accepted in "entrega" mode, and
        /// CobrarEnEfectivo reads 0 as payment of the exact amount.
        /// </summary>
        private double Entrega { get; set; } = 0;
        private double Cambio { get; set; } = 0;
        /// <summary>
        /// Becomes true once a tendered amount is accepted. Until then MostrarCambio shows nothing.
        /// </summary>
        private bool TecladoAbierto { get; set; } = false;
        /// <summary>
        /// TipoCobroAceptado is decoded by the three properties below. 0 allows all three methods.
        /// 1, 2 and 3 allow only cash, card or credit. 4 allows cash and card, 5 cash and credit, 6
        /// card and credit. Any other value allows none.
        /// </summary>
        private int tipoCobro => EstadoGlobalService.Configuracion.TipoCobroAceptado;
        private bool PermitirEfectivo => tipoCobro is 0 or 1 or 4 or 5;
        private bool PermitirTarjeta => tipoCobro is 0 or 2 or 4 or 6;
        private bool PermitirCredito => tipoCobro is 0 or 3 or 5 or 6;

        /// <summary>
        /// Returns true only when the invoice is reprinted at charge time (RepetirFacturaCobro or
        /// TicketBAI) and a Bluetooth printer is stored in Preferences. A true result therefore
        /// also means RepetirFactura is true in all three charge flows.
        /// </summary>
        private bool DebeImprimirPorBT()
        {
            // Si la factura NO se va a imprimir en BT, no aplica
            if (!EstadoGlobalService.Configuracion.EstaActivo("RepetirFacturaCobro") &&
                !EstadoGlobalService.Configuracion.EsTbai)
                return false;

            // ¿IMPRESORA BT vinculada?
            var macBT = Preferences.Get("MacImpresora", "");
            var nombreBT = Preferences.Get("NombreImpresora", "");

            // Either a stored MAC or a stored printer name is enough; both blank means no
            // Bluetooth printing.
            return !string.IsNullOrWhiteSpace(macBT) || !string.IsNullOrWhiteSpace(nombreBT);
        }

        [Inject]
        private IMesaServicio MesaServicio { get; set; }

        [Inject]
        private IPedidoServicio PedidoServicio { get; set; }

        [Inject]
        private DojoIntentService DojoService { get; set; }


        /// <summary>
        /// Runs the checks in order, and each failing check navigates away before the table is
        /// claimed. The order is: terminal occupancy, invoice-printed state, optional order import,
        /// amount, session, and finally occupying the table. Preferences defaults are local 1 and
        /// terminal 0.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // 1. Construir localyTpv de inmediato — síncrono, sin red
            localyTpv = new LocalyTpvDTO
            {
                Local = Preferences.Get("CODIGOCOMANDERO_LOCAL", 1),
                NrTPV = Preferences.Get("CODIGOCOMANDERO_NRTPV", 0)
            };

            // 2. Verificar red (la alerta puede devolver false por un ping
            //    falso; NO abortar si falla, se comprueba DESPUÉS)
            WifiAlert.AvisarSiSenalMala("Cobros_OnInitialized");

            // 3. Comprobar ocupación — aquí es donde de verdad importa la red
            var terminalOcupado = await CargarConReintento(
                () => MesaServicio.ObtenerTerminalOcupacionAsync(MesaNumero, localyTpv),
                null,
                nameof(OnInitializedAsync));

            // 0 means no terminal holds the table, and this terminal's own number means it already
            // holds it. Only a different nonzero terminal blocks the page.
            if (terminalOcupado != 0 && terminalOcupado != localyTpv.NrTPV)
            {
                EstadoGlobalService.Notificar(
                    $"⚠️ Mesa abierta en este momento por el terminal {terminalOcupado}.", "error");

                // SalonActivo 0 returns to the table list for this table, any other value to the
                // salons page; every exit from this page uses the same choice.
                if (EstadoGlobalService.SalonActivo == 0)
                    NavigationManager.NavigateTo($"/listamesas/{MesaNumero}");
                else
                    NavigationManager.NavigateTo("/salones");
                return;
            }
            
            // Set only after the occupancy check, so the early return above leaves the flag false.
            cargando = true;

            EstadoGlobalService.MenuLateral = null;
            

            impresoFactura = await CargarConReintento(
                () => MesaServicio.ObtenerImpresoFacturaAsync(MesaNumero, localyTpv.Local),
                null,
                nameof(OnInitializedAsync));

            // Same condition the charge flows use for RepetirFactura. When the invoice is
            // reprinted at charge time, the page may open even if it was never printed.
            var puedeAbrirCobroSinFactura = EstadoGlobalService.Configuracion.EstaActivo("RepetirFacturaCobro")
                || EstadoGlobalService.Configuracion.EsTbai;

            // Verificar si la factura ya fue impresa
            if (impresoFactura == 0 && !puedeAbrirCobroSinFactura)
            {
                EstadoGlobalService.Notificar("Debe imprimir antes la factura", "info");
                if (EstadoGlobalService.SalonActivo == 0)
                    NavigationManager.NavigateTo($"/listamesas/{MesaNumero}");
                else
                    NavigationManager.NavigateTo("/salones");
                return;
            }
            


            // 📥 Importar nuevos pedidos si corresponde
            if (EstadoGlobalService.PuedeGenerarCodigo == true)
            {
                int numCamarero = EstadoGlobalService.CamareroActual.Cajero;
                // Runs without the retry wrapper, and before the amount is read below.
                await PedidoServicio.ImportarPedidosDesdeClavePYCAsync(MesaNumero, localyTpv.Local, numCamarero);

            }
            
            // Obtener importe de la mesa
            TotalPedido = await CargarConReintento(
                () => MesaServicio.ObtenerImporteMesaAsync(MesaNumero, localyTpv.Local),
                null,
                nameof(OnInitializedAsync));

            // Revalidación de la sesión y de la ocupación de la mesa
            var sesionValida = await CargarConReintento(
                () => ValidacionDispositivoHelper.ValidarSesionActivaConResultadoAsync(
                    IdentificadorService, InicioService, localyTpv, EstadoGlobalService),
                null,
                nameof(OnInitializedAsync));

            // An invalid session stops here before the table is occupied.
            if (!sesionValida)
                return;

            // The table is marked as occupied by this terminal. DesocuparMesaAsync in the cash, card
            // and credit flows, in the card terminal's partial payment and in Cancel releases it.
            await EjecutarConReintento(() => MesaServicio.OcuparMesaAsync(MesaNumero, localyTpv), null, nameof(OnInitializedAsync));

            cargando = false;
        }

        protected override void OnAfterRender(bool firstRender)
        {
            // Blazor fills component references only after a render, so the retry dialog can be
            // registered no earlier than the first OnAfterRender.
            if (firstRender && DialogReintento != null)
            {
                EstablecerDialogReintento(DialogReintento);
            }
        }


        // 👉 Métodos para el teclado numérico
        private void TecladoEntrega()
        {
            // The returned task is ignored here. The accepted value reaches Entrega through
            // TecladoAceptar because the mode is "entrega", and the keypad opens prefilled with
            // the total.
            OpenNumericKeyboard("Ingrese el monto", "entrega", TotalPedido);
        }

        /// <summary>
        /// Shows change or shortfall only after a tendered amount was accepted. With a total of
        /// 17.50, a tendered 20 gives "2.50 €" and a tendered 15 gives "Falta: 2.50 €".
        /// </summary>
        private string MostrarCambio()
        {
            if (!TecladoAbierto)
                return string.Empty;

            var cambio = Entrega - TotalPedido;
            if (cambio < 0)
                return $"Falta: {Math.Abs(cambio):0.00} €";

            return $"{cambio:0.00} €";
        }


        // Componente TecladoNumerico

        private bool mostrarTecladoNumerico = false;
        /// <summary>
        /// Mode of the open keypad. Only "entrega" makes TecladoAceptar write the value into
        /// Entrega; "propina" leaves it to the awaiting caller.
        /// </summary>
        private string _modoTeclado = "";
        private string _tituloTeclado = "Ingrese el monto";
        private double? _valorInicialTeclado = null;
        private double? resultadoTeclado;
        /// <summary>
        /// Completed by TecladoAceptar or TecladoCancelar; each OpenNumericKeyboard call replaces
        /// it with a new one.
        /// </summary>
        private TaskCompletionSource<double?> _tcsValorTeclado;

        /// <summary>
        /// Stores the title, mode and initial value for the overlay, shows it and returns a task
        /// the caller can await. The task finishes with the accepted number, or null on cancel or
        /// invalid input.
        /// </summary>
        private Task<double?> OpenNumericKeyboard(string titulo = "Ingrese el monto", string modo = "entrega", double? valorInicial = null)
        {
            // 🔹 Guardar parámetros
            _modoTeclado = modo;
            _tituloTeclado = titulo;
            _valorInicialTeclado = valorInicial;

            // 🔹 Crear la tarea asincrónica
            _tcsValorTeclado = new TaskCompletionSource<double?>();

            // 🔹 Mostrar solo el overlay del teclado — los parámetros se pasan por directiva
            mostrarTecladoNumerico = true;

            StateHasChanged();
            return _tcsValorTeclado.Task;
        }

        /// <summary>
        /// A null value counts as invalid input. It is reported, and the awaiting caller gets null,
        /// the same as on cancel. TrySetResult makes a second completion harmless.
        /// </summary>
        private async Task TecladoAceptar(double? valor)
        {
            mostrarTecladoNumerico = false;

            if (valor.HasValue)
            {
                // Only the cash-tender mode changes page state. The tip prompt in
                // ProcesarCobroTarjeta reads the value from the task instead.
                if (_modoTeclado == "entrega")
                {
                    Entrega = valor.Value;       // ✅ actualizamos Entrega
                    TecladoAbierto = true;       // ✅ ocultamos botones y volvemos a la vista normal
                }

                _tcsValorTeclado?.TrySetResult(valor);
            }
            else
            {
                EstadoGlobalService.Notificar("El valor ingresado no es un número válido.", "error");
                _tcsValorTeclado?.TrySetResult(null);
            }

            await InvokeAsync(StateHasChanged);
        }
        /// <summary>
        /// Resolves the pending keypad task with null, which ProcesarCobroTarjeta treats as
        /// cancelling the card charge.
        /// </summary>
        private void TecladoCancelar()
        {
            mostrarTecladoNumerico = false;
            _tcsValorTeclado?.TrySetResult(null);
        }

        // Fin del componente TecladoNumerico




        // Método para cobrar en tarjeta
        private async Task CobrarEnTarjeta()
        {
            // Checks run in a fixed order: amount, terminal permission, user restriction and
            // configured cards. The terminal path with esDojo skips the card list and charges
            // directly.
            WifiAlert.AvisarSiSenalMala("Cobros_Tarjeta");

            // Validaciones
            if (Math.Round(TotalPedido, 2) == 0)
            {
                Logger.LogWarning("⛔(Cobro_Tarjeta_Bloqueado_TotalCero) Mesa:{Mesa}", MesaNumero);
                EstadoGlobalService.Notificar("No hay importe pendiente para cobrar.", "info");
                return;
            }

            if (!PermitirTarjeta)
            {
                EstadoGlobalService.Notificar("⚠️ Terminal sin permiso de cobro con tarjeta.", "error");
                return;
            }

            // This permission restricts: having "NoCobroTarjeta" blocks the card charge.
            if (EstadoGlobalService.TienePermiso("NoCobroTarjeta"))
            {
                EstadoGlobalService.Notificar("No tienes permiso para cobrar con tarjeta.", "error");
                return;
            }

            if (EstadoGlobalService.Tarjetas == null || !EstadoGlobalService.Tarjetas.Any())
            {
                EstadoGlobalService.Notificar("⚠️ No hay tarjetas disponibles para el cobro.", "error");
                return;
            }

            // 🔹 Si el terminal es Dojo, usamos el código y cobramos directo (sin diálogo)
            if (EstadoGlobalService.EsTerminalDojo && EstadoGlobalService.ClaveTarjetaDojo > 0)
            {
                await ProcesarCobroTarjeta(EstadoGlobalService.ClaveTarjetaDojo);
            }
            else
            {
                // Si no es Dojo, mostramos el diálogo habitual
                mostrarDialogoTarjetas = true;
            }
        }

        /// <summary>
        /// Charges the table with the card whose key is given. It may prompt for a tip and may run
        /// the external terminal through DojoService. It then prints over Bluetooth as the fiscal
        /// mode requires, sends the invoice, and on success releases the table and navigates.
        /// Failures notify and keep the page and the table as they are.
        /// </summary>
        private async Task ProcesarCobroTarjeta(int claveTarjeta)
        {
            // Repeats the zero check because this method is also reached from the card dialog. It
            // runs before the try block, so the busy flag is cleared here by hand.
            if (Math.Round(TotalPedido, 2) == 0)
            {
                Logger.LogWarning("⛔(Cobro_Tarjeta_Bloqueado_TotalCero_Proceso) Mesa:{Mesa}", MesaNumero);
                EstadoGlobalService.Notificar("No hay importe pendiente para cobrar.", "info");
                cobrando = false;
                StateHasChanged();
                return;
            }
            
            Logger.LogInformation(
                "💳(Cobro_Tarjeta_Click) Mesa:{Mesa} Cajero:{Cajero} Tarjeta:{Clave}",
                MesaNumero,
                EstadoGlobalService.CamareroActual?.Cajero ?? 0,
                claveTarjeta
            );

            // 🔹 Ocultar el diálogo inmediatamente
            mostrarDialogoTarjetas = false;

            // 🔹 Activar indicador de ocupado
            cobrando = true;
            StateHasChanged();

            try
            {
                // An unknown key gives a null card: the name falls back to "TARJETA" and no tip is
                // asked for.
                var tarjeta = EstadoGlobalService.Tarjetas.FirstOrDefault(t => t.Clave == claveTarjeta);
                var nombreTarjeta = tarjeta?.Descripcion ?? "TARJETA";

                Logger.LogInformation(
                    "💳(Cobro_Tarjeta_Seleccionada) Mesa:{Mesa} Tarjeta:'{Nombre}'",
                    MesaNumero,
                    nombreTarjeta
                );

                // 🔹 Variables para el cobro
                var importeFinal = TotalPedido;
                double? entregado = null;
                double? propina = null;
                string textoRecibo = "";
                bool imprimirCliente = true;

                Logger.LogInformation(
                    "💳(Cobro_Tarjeta_Info) Mesa:{Mesa} Dojo:{Dojo} Total:{Total:0.00}",
                    MesaNumero,
                    EstadoGlobalService.EsTerminalDojo && claveTarjeta == EstadoGlobalService.ClaveTarjetaDojo,
                    TotalPedido
                );




                // ✅ Detecta si es la tarjeta configurada como Dojo
                var esDojo = EstadoGlobalService.EsTerminalDojo 
                             && claveTarjeta == EstadoGlobalService.ClaveTarjetaDojo;

                // Pedir propina (solo si la tarjeta lo requiere)
                if (!esDojo && tarjeta?.Propina == 1)
                {
                    while (true)
                    {
                        entregado = await OpenNumericKeyboard(
                            $"Introduce propina para {nombreTarjeta} (Total: {TotalPedido:0.00} €)",
                            "propina",
                            TotalPedido);

                        if (entregado == null)
                        {
                            // ⛔ Usuario pulsó "Cancelar"
                            cobrando = false;
                            return;
                        }

                        var entradaRedondeada = Math.Round(entregado.Value, 2);

                        if (entradaRedondeada >= TotalPedido)
                            break; // ✅ Cantidad válida: salimos del bucle

                        // 🚫 Cantidad menor al total
                        EstadoGlobalService.Notificar(
                            $"⚠️ El importe ingresado ({entradaRedondeada:0.00} €) es inferior al total de la cuenta ({TotalPedido:0.00} €).",
                            "error"
                        );
                    }

                    // 💰 Calculamos la propina y seguimos
                    propina = entregado - TotalPedido;



                }

                // Read once, so every print decision below uses the same answer.
                var usarImpresoraBT = DebeImprimirPorBT();

                if (esDojo)
                {
                    try
                    {
                        // 🔹 s la llamada al nuevo método que integra con DOJO usando el Intent
                        // Convierte x,xx € a céntimos enteros para Dojo
                        int cobroCentimos = (int)Math.Round((TotalPedido+(propina ??0)) * 100);
                        bool esAbono = TotalPedido < 0; // 👈 si importe es negativo → abono/devolución
                        
                        var resultadoDojo = await DojoService.CobrarAsync(EstadoGlobalService.AppDojo, cobroCentimos, esAbono);
                        
                        // Any result other than success stops the charge before any invoice is
                        // sent, and the table stays occupied.
                        if (resultadoDojo.Estado != DojoEstado.Exito )
                        {
                            EstadoGlobalService.Notificar("❌ DOJO: " + resultadoDojo.Detalle, "error");
                            return; // abortar cobro
                        }

                        // 🔹 Lógica para manejar cobro cancelado
                        if (resultadoDojo.Estado == DojoEstado.Cancelado)
                        {
                            // Usuario decidió no pagar: simplemente no continuamos el flujo
                            EstadoGlobalService.Notificar("⚠️ DOJO: Cobro cancelado por el usuario.", "info");
                            return; // salimos, no se inserta pago en Optimax
                        }

                        // 🔹 Lógica para manejar pagos parciales (Split Bill)
                        if (resultadoDojo.SplitBill && !resultadoDojo.PagoCompleto && resultadoDojo.TotalCobrado > 0)
                        {
                            EstadoGlobalService.Notificar(
                                $"ℹ️ DOJO: Pago parcial registrado como entrega a cuenta.",
                                "info"
                            );

                            // 🔹 Insertar línea especial en la cuenta
                            await InsertarLineaACuentaAsync(resultadoDojo.TotalCobrado, resultadoDojo.Propina);

                            // 🔹 Desocupar mesa (sigue abierta con lo que falta por cobrar)
                            await EjecutarConReintento(() => MesaServicio.DesocuparMesaAsync(MesaNumero, localyTpv), null, nameof(ProcesarCobroTarjeta));

                            // 🔹 Navegar de vuelta a la mesa o salones según el modo
                            if (EstadoGlobalService.SalonActivo == 0)
                                NavigationManager.NavigateTo($"/listamesas/{MesaNumero}");
                            else
                                NavigationManager.NavigateTo("/salones");

                            return; // salimos, ya no hacemos flujo normal de pago
                        }

                        


                        // ✅ Todo OK → seguimos con el flujo normal de cobro
                        // 🔹 Propina sugerida
                        propina = resultadoDojo.Propina;

                        // 🔹 Importe cobrado real en euros (suma de importe + propina)
                        importeFinal = resultadoDojo.TotalCobrado;



                        // 👉 Registrar las operaciones Dojo en Optimax
                        await RegistrarOperacionDojoAsync(resultadoDojo);

                        EstadoGlobalService.Notificar("✅ Cobro con DOJO completado correctamente.", "success");
                    }
                    catch (Exception exDojo)
                    {
                        EstadoGlobalService.Notificar("❌ Error en cobro con DOJO: " + exDojo.Message, "error");
                        return; // 👈 abortar pago Optimax, ya que no se cobró en el TPV
                    }
                }


                bool esTbai = EstadoGlobalService.Configuracion.EsTbai;

                // Card charges carry no tendered cash and no change. Because the amount was
                // rounded to cents, the esDojo total and the table total are sent at the same
                // precision.
                var facturaDTO = new FacturaDTO
                {
                    NrMesa = MesaNumero,
                    LocalyTpv = localyTpv,
                    Camarero = EstadoGlobalService.CamareroActual.Cajero,
                    TipoCobro = 23, // ID reservado para tarjeta
                    ClaveTarjeta = claveTarjeta,
                    ImporteFactura = Math.Round(importeFinal, 2),
                    CambioFactura = 0,
                    Entregado = 0,
                    NombreCobro = nombreTarjeta,
                    Propina = propina,
                    // El MESA.CPP solo permite marcar la mesa como impresa (aunque no
                    // la imprimiera) tras cobrar. TicketBAI exige imprimir la factura
                    // antes de cobrar salvo línea de papel continuo, o salta Error 106.
                    // Verifactu (Spain) tampoco.
                    RepetirFactura = EstadoGlobalService.Configuracion.EstaActivo("RepetirFacturaCobro") || esTbai,
                    ImpresoraBT = usarImpresoraBT,
                    
                    EsDojo = esDojo,   // 👈 Añadimos esto para indicar si es pago con Dojo
                    ImprimirTextoRecibo = imprimirCliente,
                    TextoReciboDojo = textoRecibo,

                    TieneMonitor = EstadoGlobalService.TieneMonitorCocina,
                    TieneVerifactu = EstadoGlobalService.Configuracion.TieneVerifactu,
                    ActivadoImprimirProforma = EstadoGlobalService.Configuracion.EstaActivo("ImprimirNotaCobroProforma")
                        && (!usarImpresoraBT || EstadoGlobalService.Configuracion.TieneVerifactu) // 👈 Si hay VF obligatorio → incluir siempre la proforma aunque haya BT
                };

                // Verifactu handling applies only outside TicketBAI, so TicketBAI decides the
                // order when both are configured. Since usarImpresoraBT already implies
                // RepetirFactura, hayBT equals usarImpresoraBT.
                bool flujoVerifactu = EstadoGlobalService.Configuracion.TieneVerifactu && !esTbai;
                bool hayBT = facturaDTO.RepetirFactura && usarImpresoraBT;

                if (hayBT)
                {
                    if (flujoVerifactu)
                    {
                        // An existing QR is printed at once. Otherwise an invoice print request
                        // with line type "*" asks the backend to generate it, and the helper waits
                        // for the QR before printing.
                        var textoQr = await MesaServicio.ObtenerQrVFAsync(MesaNumero, localyTpv.Local);

                        if (string.IsNullOrWhiteSpace(textoQr))
                        {
                            var impresoraFactura = Preferences.Get("IMPRESORA_FACTURA", 1);
                            Logger.LogInformation(
                                "🧾(VF) Pre-generando QR: enviando TipoLinea='*' (sin impresión API) Mesa:{Mesa}", MesaNumero);

                            // Goes through the base retry wrapper, which returns a success flag.
                            var okEnvio = await EjecutarConReintento(
                                () => MesaServicio.ImprimirFacturaAsync(MesaNumero, localyTpv,
                                    EstadoGlobalService.CamareroActual.Cajero, impresoraFactura, "*"),
                                null,
                                nameof(ProcesarCobroTarjeta));

                            if (!okEnvio)
                            {
                                EstadoGlobalService.Notificar("❌ No se pudo solicitar la generación del QR Verifactu.",
                                    "error");
                                // Without the QR the invoice is neither printed nor charged; the
                                // finally block clears the busy flag.
                                return;
                            }

                            EstadoGlobalService.Notificar("⏳ Esperando QR Verifactu...", "info");
                            var qrGenerado = await FuncionesComunesHelper.EsperarYObtenerQrVFAsync(
                                MesaServicio, Logger, MesaNumero, localyTpv.Local, 60, 3);

                            if (string.IsNullOrWhiteSpace(qrGenerado))
                            {
                                EstadoGlobalService.Notificar(
                                    "⏳ Tiempo de espera agotado. No se recibió QR Verifactu.", "error");
                                return;
                            }

                            await ImprimirFacturaBtDesdeCobroAsync(facturaDTO, qrGenerado);
                        }
                        else
                        {
                            await ImprimirFacturaBtDesdeCobroAsync(facturaDTO, textoQr);
                        }
                    }
                    else if (!esTbai)
                    {
                        await ImprimirFacturaBtDesdeCobroAsync(facturaDTO, null);
                    }
                }


                Logger.LogInformation(
                    "💳(Cobro_Tarjeta_Procesar) Mesa:{Mesa} Tarjeta:'{Nombre}' Total:{Total:0.00} Propina:{Propina:0.00} Dojo:{Dojo}",
                    facturaDTO.NrMesa,
                    facturaDTO.NombreCobro,
                    facturaDTO.ImporteFactura,
                    facturaDTO.Propina ?? 0,
                    esDojo
                );
                // 🔹 Enviar a Optimax
                if (hayBT && esTbai) await LeerFacturaParaTicketTrasCobroAsync(facturaDTO);
                // Sent without the retry wrapper; an exception falls through to the catch below
                // with the table still occupied.
                var resultado = await MesaServicio.CobrarFacturaAsync(facturaDTO);


                if (resultado.Success)
                {
                    // The TicketBAI QR exists only after the charge. If it does not arrive, the
                    // user is told and the charge still stands.
                    if (hayBT && esTbai)
                    {
                        var qrTbaiBtTarjeta = await EsperarQrFiscalTbaiBtAsync();
                        if (string.IsNullOrWhiteSpace(qrTbaiBtTarjeta))
                        {
                            EstadoGlobalService.Notificar(
                                "⚠️ Cobro realizado, pero no se obtuvo QR TicketBAI para impresión BT.", "info");
                        }
                        else
                        {
                            await ImprimirFacturaBtDesdeCobroAsync(facturaDTO, qrTbaiBtTarjeta);
                        }
                    }

                    Logger.LogInformation(
                        "✅(Cobro_Tarjeta_OK) Mesa:{Mesa} Tarjeta:'{Nombre}'",
                        MesaNumero,
                        facturaDTO.NombreCobro);

                    // 🔹 Desocupar mesa y redirigir
                    await EjecutarConReintento(() => MesaServicio.DesocuparMesaAsync(MesaNumero, localyTpv), null, nameof(ProcesarCobroTarjeta));


                    EstadoGlobalService.Notificar("✅ Pago en tarjeta realizado con éxito.", "success");

                    if (EstadoGlobalService.SalonActivo == 0)
                        NavigationManager.NavigateTo($"/listamesas/{MesaNumero}");
                    else
                        NavigationManager.NavigateTo("/salones");

                }
                else
                {
                    // A rejected charge keeps the page open and the table occupied, so the user
                    // can retry or cancel.
                    Logger.LogError(
                        "❌(Cobro_Tarjeta_Fallo) Mesa:{Mesa} Error:{Error}",
                        MesaNumero,
                        resultado.MensajeError
                    );

                    EstadoGlobalService.Notificar("❌ Error al procesar el cobro con tarjeta: " + resultado.MensajeError, "error");
                }
            }
            catch (Exception ex)
            {
                EstadoGlobalService.Notificar("❌ Error al procesar el cobro con tarjeta: " + ex.Message, "error");
                Logger.LogError(
                    ex,
                    "❌(Cobro_Tarjeta_Exception) Mesa:{Mesa} Msg:{Msg}",
                    MesaNumero,
                    ex.Message
                );
            }
            finally
            {
                cobrando = false;
                StateHasChanged();
            }
        }



        // ✅ Método para mostrar el DialogConfirmación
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
        /// Pending confirmation result; null until MostrarDialogoConfirmacionAsync is first called,
        /// so the handlers use null-conditional calls.
        /// </summary>
        private TaskCompletionSource<bool> confirmacionTcs;

        private async Task ConfirmarAceptar()
        {
            mostrarDialogoConfirmacion = false;
            confirmacionTcs?.SetResult(true);
            await InvokeAsync(StateHasChanged);
        }

        private async Task ConfirmarCancelar()
        {
            mostrarDialogoConfirmacion = false;
            confirmacionTcs?.SetResult(false);
            await InvokeAsync(StateHasChanged);
        }




        // Método para cobrar en efectivo
        private async Task CobrarEnEfectivo()
        {
            WifiAlert.AvisarSiSenalMala("Cobros_Efectivo");
            // Validaciones
            if (Math.Round(TotalPedido, 2) == 0)
            {
                Logger.LogWarning("⛔(Cobro_Efectivo_Bloqueado_TotalCero) Mesa:{Mesa}", MesaNumero);
                EstadoGlobalService.Notificar("No hay importe pendiente para cobrar.", "info");
                return;
            }
            
            Logger.LogInformation(
                "💵(Cobro_Efectivo_Click) Mesa:{Mesa} Cajero:{Cajero} Total:{Total:0.00} Entrega:{Entrega:0.00}",
                MesaNumero,
                EstadoGlobalService.CamareroActual?.Cajero ?? 0,
                TotalPedido,
                Entrega
            );

            if (!PermitirEfectivo)
            {
                Logger.LogWarning("⛔(Cobro_Efectivo_Bloqueado) Mesa:{Mesa} motivo:'Terminal sin permiso'", MesaNumero);
                EstadoGlobalService.Notificar("⚠️ Terminal sin permiso de cobro en efectivo.", "error");
                return;
            }

            // Restrictive permission: having "NoCobroEfectivo" blocks cash charges.
            if (EstadoGlobalService.TienePermiso("NoCobroEfectivo"))
            {
                Logger.LogWarning("⛔(Cobro_Efectivo_Bloqueado) Mesa:{Mesa} motivo:'Usuario sin permiso'", MesaNumero);
                EstadoGlobalService.Notificar("No tienes permiso para cobrar en efectivo.", "error");
                return;
            }
            // A tendered amount of 0 means exact payment and passes. Any nonzero amount below the
            // total blocks the charge: with a total of 17.50 and 15 tendered, it reports 2.50
            // missing.
            if (Entrega < TotalPedido && Entrega != 0)
            {
                var falta = TotalPedido - Entrega;
                Logger.LogWarning(
                    "⚠️(Cobro_Efectivo_Faltante) Mesa:{Mesa} Total:{Total:0.00} Entrega:{Entrega:0.00} Faltan:{Faltante:0.00}",
                    MesaNumero,
                    TotalPedido,
                    Entrega,
                    falta
                );
                EstadoGlobalService.Notificar($"⚠️ Faltan {falta:0.00} € para completar el pago.", "error");
                return;
            }

            
            cobrando = true;
            StateHasChanged();

            try
            {
                // ⚠️ esTbai tiene que calcularse ANTES de repetirFactura:
                // TicketBAI exige imprimir la factura antes de cobrar salvo que
                // la impresora sea de línea de papel continuo (LPC); sin
                // impresión previa el MESA.CPP salta Error 106.
                var esTbai = EstadoGlobalService.Configuracion.EsTbai;
                var repetirFactura = EstadoGlobalService.Configuracion.EstaActivo("RepetirFacturaCobro") || esTbai;
                // Si DebeImprimirPorBT() es true, la factura se imprimirá
                // localmente.
                var esBT = DebeImprimirPorBT();

                var flujoVerifactu = EstadoGlobalService.Configuracion.TieneVerifactu && !esTbai;

                var facturaCobro = new FacturaDTO
                {
                    NrMesa = MesaNumero,
                    LocalyTpv = localyTpv,
                    Camarero = EstadoGlobalService.CamareroActual?.Cajero ?? 1,
                    TipoCobro = 12, // 👈 Pago en efectivo
                    ImporteFactura = TotalPedido,
                    CambioFactura = Entrega == 0 ? 0 : Entrega - TotalPedido,
                    Entregado = Entrega == 0 ? 0 : Entrega,
                    NombreCobro = "CAJA",
                    RepetirFactura = repetirFactura,
                    ImpresoraBT = esBT,
                    TieneMonitor = EstadoGlobalService.TieneMonitorCocina,  // 👈 required by API
                    TieneVerifactu = EstadoGlobalService.Configuracion.TieneVerifactu,  // 👈 required by API
                    // El BT ya imprime simulada internamente (en bytes directos desde la
                    // tablet). Si además el backend imprimiera la proforma PDF, saldría
                    // duplicada encima de la factura BT — igual que en crédito/tarjeta.
                    ActivadoImprimirProforma = EstadoGlobalService.Configuracion.EstaActivo("ImprimirNotaCobroProforma")
                        && (!esBT || EstadoGlobalService.Configuracion.TieneVerifactu)
                };

                Logger.LogInformation(
                    "💵(Cobro_Efectivo_Procesar) Mesa:{Mesa} Total:{Total:0.00} Entregado:{Entregado:0.00} Cambio:{Cambio:0.00} BT:{BT} VF:{VF} Repetir:{Rep}",
                    facturaCobro.NrMesa,
                    facturaCobro.ImporteFactura,
                    facturaCobro.Entregado,
                    facturaCobro.CambioFactura,
                    esBT,
                    flujoVerifactu,
                    repetirFactura
                );
                
                OperacionResultado resultado;
                
                // Verifactu with Bluetooth: print with an existing QR, or trigger generation with
                // line type "*" and wait for it. The request here is called directly, not through
                // the retry wrapper, and its Success flag is checked.
                if (esBT && flujoVerifactu && repetirFactura)
                {
                    var textoQr = await MesaServicio.ObtenerQrVFAsync(MesaNumero, localyTpv.Local);

                    if (string.IsNullOrWhiteSpace(textoQr))
                    {
                        var impresoraFactura = Preferences.Get("IMPRESORA_FACTURA", 1);
                        Logger.LogInformation("🧾(VF) Disparando generación de QR con TipoLinea='*' (PropinaSAP=1) Mesa:{Mesa}", MesaNumero);

                        var resImp = await MesaServicio.ImprimirFacturaAsync(MesaNumero, localyTpv, EstadoGlobalService.CamareroActual.Cajero, impresoraFactura, "*");
                        if (!resImp.Success)
                        {
                            EstadoGlobalService.Notificar("❌ No se pudo iniciar la generación del QR.", "error");
                            // Returning inside try leaves the table occupied; the finally block
                            // still clears the busy flag.
                            return;
                        }

                        EstadoGlobalService.Notificar("⏳ Generando QR Verifactu...", "info");
                        textoQr = await FuncionesComunesHelper.EsperarYObtenerQrVFAsync(MesaServicio, Logger, MesaNumero, localyTpv.Local, 60, 3);
                        
                        if (string.IsNullOrWhiteSpace(textoQr))
                        {
                            EstadoGlobalService.Notificar("⏳ Tiempo de espera agotado. No se recibió QR Verifactu.", "error");
                            return;
                        }

                        await ImprimirFacturaBtDesdeCobroAsync(facturaCobro, textoQr);
                    }
                    else
                    {
                        await ImprimirFacturaBtDesdeCobroAsync(facturaCobro, textoQr);
                    }
                }

                // Bluetooth without Verifactu or TicketBAI prints before the charge without a QR.
                if (esBT && !flujoVerifactu && !esTbai && repetirFactura)
                {
                    await ImprimirFacturaBtDesdeCobroAsync(facturaCobro, null);
                }

                // TicketBAI needs the table's lines and pre-assigned number read before the charge
                // frees the table.
                if (esBT && esTbai && repetirFactura) await LeerFacturaParaTicketTrasCobroAsync(facturaCobro);
                resultado = await MesaServicio.CobrarFacturaAsync(facturaCobro);


                // A rejected charge is logged and reported, and the table is not released.
                if (!resultado.Success)
                {
                    Logger.LogError(
                        "❌(Cobro_Efectivo_Fallo) Mesa:{Mesa} Error:{Error}",
                        MesaNumero,
                        resultado.MensajeError
                    );

                    EstadoGlobalService.Notificar("❌ Error al procesar el cobro: " + resultado.MensajeError, "error");
                    return;
                }

                Logger.LogInformation(
                    "✅(Cobro_Efectivo_OK) Mesa:{Mesa}",
                    MesaNumero);
                
                
                
                // TicketBAI printing happens after the charge, once the QR is available; a missing
                // QR only informs the user.
                if (esBT && esTbai && repetirFactura)
                {
                    var qrTbai = await EsperarQrFiscalTbaiBtAsync();
                    if (string.IsNullOrWhiteSpace(qrTbai))
                    {
                        EstadoGlobalService.Notificar("⚠️ Cobro realizado, pero no se obtuvo QR TicketBAI para impresión BT.", "info");
                    }
                    else
                    {
                        await ImprimirFacturaBtDesdeCobroAsync(facturaCobro, qrTbai);
                    }
                }

                // 🔹 Desocupar mesa y redirigir
                await EjecutarConReintento(() => MesaServicio.DesocuparMesaAsync(MesaNumero, localyTpv), null, nameof(CobrarEnEfectivo));

                EstadoGlobalService.Notificar("✅ Pago en efectivo realizado con éxito.", "success");
                if (EstadoGlobalService.SalonActivo == 0)
                    NavigationManager.NavigateTo($"/listamesas/{MesaNumero}");
                else
                    NavigationManager.NavigateTo("/salones");

            }
            catch (Exception ex)
            {
                Logger.LogError(
                    ex,
                    "❌(Cobro_Efectivo_Exception) Mesa:{Mesa} Msg:{Msg}",
                    MesaNumero,
                    ex.Message
                );

                EstadoGlobalService.Notificar("❌ Error al procesar el cobro: " + ex.Message, "error");
            }
            finally
            {
                cobrando = false;
                StateHasChanged();
            }
        }




        /// <summary>
        /// Builds the invoice text at the stored paper width and sends it to the paired printer. If
        /// it succeeds before the charge, the table is marked as printed. Exceptions are logged and
        /// shown but not rethrown, so a failed print never stops the charge that follows.
        /// </summary>
        private async Task ImprimirFacturaBtDesdeCobroAsync(FacturaDTO factura, string qrVF)
        {
            try
            {
                // Ancho de impresión (58/80) elegido por el usuario en Ajustes.
                var es80 = Preferences.Get("FormatoImpresion", "80") == "80";

                // factura.Lineas is null for prints before the charge.
                // LeerFacturaParaTicketTrasCobroAsync fills it for the TicketBAI print after the
                // charge.
                var textoFactura = await FacturaPrinterService.GenerarFacturaAsync(factura.NrMesa, factura.LocalyTpv, es80, factura, factura.Lineas, qrVF);

                var macBT = Preferences.Get("MacImpresora", "");
                var nombreBT = Preferences.Get("NombreImpresora", "");

                // Uses the same stored MAC and name that DebeImprimirPorBT checked.
                var ok = await FuncionesComunesHelper.ImprimirBtAsync(
                    textoFactura, macBT, nombreBT,
                    ImpresoraBluetoothService, EstadoGlobalService, Logger,
                    mesaSeleccionada: factura.NrMesa);

                // The table is marked as printed only when the Bluetooth print succeeded, before
                // the charge (after it, the ticket carries the charged invoice's lines).
                if (ok && factura.Lineas == null)
                    await FuncionesComunesHelper.MarcarMesaBtComoImpresaAsync(factura.NrMesa, factura.LocalyTpv, MesaServicio, Logger);

                // The message reflects only success and whether a QR was passed, so a TicketBAI QR
                // print also uses the Verifactu text.
                EstadoGlobalService.Notificar(ok ? (qrVF == null ? "🧾 Factura impresa por Bluetooth" : "🧾 Factura Verifactu impresa por Bluetooth") : "❌ No se pudo imprimir por Bluetooth.",
                    ok ? "success" : "error");
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "🖨️ Error imprimiendo por BT tras cobro. Mesa:{Mesa}", factura.NrMesa);
                EstadoGlobalService.Notificar("❌ Error al imprimir por Bluetooth.", "error");
            }
        }

        /// <summary>
        /// The charge takes the table's lines and frees it, so a ticket printed after it (TicketBAI)
        /// keeps them, and the number the charge will take, pre-assigned as for a Bluetooth ticket.
        /// </summary>
        private async Task LeerFacturaParaTicketTrasCobroAsync(FacturaDTO factura)
        {
            // Copies the table's current lines into the DTO. Their presence later stops
            // ImprimirFacturaBtDesdeCobroAsync from marking the table as printed again.
            factura.Lineas = (await PedidoServicio.ObtenerPedidosPorMesaAsync(MesaNumero, localyTpv.Local)).Valor;
            var serieNr = await MesaServicio.ObtenerFacturaBTAsync(new FacturaDTO { NrMesa = MesaNumero, LocalyTpv = localyTpv });
            // The returned value has its quotes trimmed and the part after the last "/" is parsed,
            // so "A/123" gives 123. A null value or a non-numeric last part leaves the number
            // null.
            factura.NrFacturaPreasignada = int.TryParse(serieNr.Valor?.Trim('"').Split('/').Last(), out var nr) ? nr : null;
        }

        /// <summary>
        /// Returns the QR at once if the backend already has it. Otherwise it notifies the user and
        /// waits through the shared helper, with a shorter first argument than the Verifactu waits.
        /// It may return null or blank, which callers report as a missing QR.
        /// </summary>
        private async Task<string> EsperarQrFiscalTbaiBtAsync()
        {
            var qrInicial = await MesaServicio.ObtenerQrVFAsync(MesaNumero, localyTpv.Local);
            if (!string.IsNullOrWhiteSpace(qrInicial))
                return qrInicial;

            EstadoGlobalService.Notificar("⏳ Esperando QR TicketBAI...", "info");
            return await FuncionesComunesHelper.EsperarYObtenerQrVFAsync(
                MesaServicio, Logger, MesaNumero, localyTpv.Local, 45, 3);
        }


        /// <summary>
        /// Entry point for credit charges. It checks the amount, the terminal permission and the
        /// user permission. With no client, it opens the client picker and returns; otherwise it
        /// charges at once through ProcesarCobroCredito.
        /// </summary>
        public async Task CobrarCredito()
        {
            WifiAlert.AvisarSiSenalMala("Cobros_Credito");
            if (Math.Round(TotalPedido, 2) == 0)
            {
                Logger.LogWarning("⛔(Cobro_Credito_Bloqueado_TotalCero) Mesa:{Mesa}", MesaNumero);
                EstadoGlobalService.Notificar("No hay importe pendiente para cobrar.", "info");
                return;
            }

            Logger.LogInformation(
                "💳(Cobro_Credito_Click) Mesa:{Mesa} Cajero:{Cajero} Cliente:{Cliente}",
                MesaNumero,
                EstadoGlobalService.CamareroActual?.Cajero ?? 0,
                ClienteCodigo
            );

            try
            {
                // Validar permisos
                // Verifica si esta terminal tiene permiso para cobrar a crédito
                if (!PermitirCredito)
                {
                    Logger.LogWarning("⛔(Cobro_Credito_Bloqueado) Mesa:{Mesa} motivo:'Terminal sin permiso'", MesaNumero);
                    EstadoGlobalService.Notificar("⚠️ Terminal sin permiso de cobro a crédito.", "error");
                    return;
                }

                // Unlike the cash and card restrictions, this permission grants access: lacking
                // "CobroCreditos" blocks the charge.
                if (!EstadoGlobalService.TienePermiso("CobroCreditos"))
                {
                    Logger.LogWarning("⛔(Cobro_Credito_Bloqueado) Mesa:{Mesa} motivo:'Usuario sin permiso'", MesaNumero);
                    EstadoGlobalService.Notificar("No tienes permiso para cobrar a crédito.", "error");
                    return;
                }

                // Si no llega cliente → lo pedimos ahora mismo
                if (ClienteCodigo == 0)
                {
                    Logger.LogInformation("ℹ️(Cobro_Credito_SeleccionCliente) Mesa:{Mesa} -> Esperando cliente",
                        MesaNumero);
                    mostrarDialogoClientes = true;
                    return;
                }

                // ✅ Si ya tenemos cliente, cobramos directamente
                Logger.LogInformation("💳(Cobro_Credito_Procesar) Mesa:{Mesa} Cliente:{Cliente}", MesaNumero,
                    ClienteCodigo);
                await ProcesarCobroCredito();
            }
            catch (Exception ex)
            {
                Logger.LogError(
                    ex,
                    "❌(Cobro_Credito_Exception) Mesa:{Mesa} Msg:{Msg}",
                    MesaNumero,
                    ex.Message
                );

                EstadoGlobalService.Notificar("❌ Error al procesar el cobro a crédito: " + ex.Message, "error");
            }
        }


        /// <summary>
        /// Called by the client picker: stores the code, closes the picker and runs the credit
        /// charge without repeating the permission checks.
        /// </summary>
        private async Task OnClienteSeleccionado(double cliente)
        {
            ClienteCodigo = cliente; // asignamos el cliente seleccionado
            mostrarDialogoClientes = false; // ocultamos el diálogo
            await ProcesarCobroCredito(); // lanzamos el cobro con el cliente elegido
        }

        /// <summary>
        /// Closes the picker without charging; the busy flag was never set on this path.
        /// </summary>
        private async Task CancelarSeleccionCliente()
        {
            // Cerramos sin más
            mostrarDialogoClientes = false;
        }

        /// <summary>
        /// Charges the table to ClienteCodigo. The Bluetooth printing sequence matches the cash and
        /// card flows, and on success the table is released and the page navigates back. The busy
        /// flag is set before the zero check, so that early return clears it by hand.
        /// </summary>
        private async Task ProcesarCobroCredito()
        {
            cobrando = true;
            StateHasChanged();

            
            if (Math.Round(TotalPedido, 2) == 0)
            {
                Logger.LogWarning("⛔(Cobro_Credito_Bloqueado_TotalCero_Proceso) Mesa:{Mesa}", MesaNumero);
                EstadoGlobalService.Notificar("No hay importe pendiente para cobrar.", "info");
                cobrando = false;
                StateHasChanged();
                return;
            }

            try
            {
                // Read once; with Bluetooth and Verifactu the proforma stays enabled, because the
                // printed invoice carries the Verifactu data.
                var usarImpresoraBT = DebeImprimirPorBT();
                var tieneVerifactu = EstadoGlobalService.Configuracion.TieneVerifactu;
                var esTbai = EstadoGlobalService.Configuracion.EsTbai;
                var flujoVerifactu = tieneVerifactu && !esTbai;
                // El BT ya imprime simulada internamente. Si encima imprimimos la proforma
                // PDF aparece duplicada en papel.
                var activadoProforma = EstadoGlobalService.Configuracion.EstaActivo("ImprimirNotaCobroProforma")
                    && (!usarImpresoraBT || tieneVerifactu);
                
                // The amount is rounded to cents, and the client code is the one from the route or
                // the picker.
                var facturaDTO = new FacturaDTO
                {
                    NrMesa = MesaNumero,
                    LocalyTpv = localyTpv,
                    Camarero = EstadoGlobalService.CamareroActual.Cajero,
                    TipoCobro = 24, // 👈 ID reservado para crédito
                    ImporteFactura = Math.Round(TotalPedido, 2),
                    CambioFactura = 0,
                    Entregado = 0,
                    NombreCobro = "CREDITO",
                    Cliente = ClienteCodigo,
                    // El MESA.CPP solo marca la mesa cobrada como impresa (aunque no la
                    // imprimiera) si recibe pIdVerifactu != '*' para VF y antes del cobro
                    // TicketBAI si lo recibe de la tablet, salvo impresora de LPC. El
                    // monitor auxiliar no cuenta como impresión previa de factura.
                    RepetirFactura = EstadoGlobalService.Configuracion.EstaActivo("RepetirFacturaCobro") || esTbai,
                    ImpresoraBT = usarImpresoraBT,

                    TieneMonitor = EstadoGlobalService.TieneMonitorCocina,  // 👈 required by API
                    TieneVerifactu = tieneVerifactu,  // 👈 required by API
                    ActivadoImprimirProforma = activadoProforma  // 👈 required by API — en BT VF lleva Verifactu dentro
                };
                // Verifactu with Bluetooth: print with an existing QR, or request generation with
                // line type "*" through the retry wrapper and wait; any failure returns before the
                // charge.
                if (facturaDTO.RepetirFactura && usarImpresoraBT && flujoVerifactu)
                {
                    var textoQrCredito = await MesaServicio.ObtenerQrVFAsync(MesaNumero, localyTpv.Local);

                    if (string.IsNullOrWhiteSpace(textoQrCredito))
                    {
                        var impresoraFactura = Preferences.Get("IMPRESORA_FACTURA", 1);
                        Logger.LogInformation("🧾(VF) Pre-generando QR en crédito: TipoLinea='*' Mesa:{Mesa}", MesaNumero);

                        var okEnvioVF = await EjecutarConReintento(
                            () => MesaServicio.ImprimirFacturaAsync(MesaNumero, localyTpv, EstadoGlobalService.CamareroActual.Cajero, impresoraFactura, "*"),
                            null,
                            nameof(ProcesarCobroCredito));

                        if (!okEnvioVF)
                        {
                            EstadoGlobalService.Notificar("❌ No se pudo solicitar la generación del QR Verifactu.", "error");
                            return;
                        }

                        EstadoGlobalService.Notificar("⏳ Esperando QR Verifactu...", "info");
                        textoQrCredito = await FuncionesComunesHelper.EsperarYObtenerQrVFAsync(MesaServicio, Logger, MesaNumero, localyTpv.Local, 60, 3);

                        if (string.IsNullOrWhiteSpace(textoQrCredito))
                        {
                            EstadoGlobalService.Notificar("⏳ Tiempo de espera agotado. No se recibió QR Verifactu.", "error");
                            return;
                        }

                        await ImprimirFacturaBtDesdeCobroAsync(facturaDTO, textoQrCredito);
                    }
                    else
                    {
                        await ImprimirFacturaBtDesdeCobroAsync(facturaDTO, textoQrCredito);
                    }
                }

                // Bluetooth without Verifactu or TicketBAI prints without a QR before the charge.
                if (facturaDTO.RepetirFactura && usarImpresoraBT && !flujoVerifactu && !esTbai)
                {
                    await ImprimirFacturaBtDesdeCobroAsync(facturaDTO, null);
                }

                // TicketBAI reads lines and the pre-assigned number before the charge frees the
                // table.
                if (facturaDTO.RepetirFactura && usarImpresoraBT && esTbai) await LeerFacturaParaTicketTrasCobroAsync(facturaDTO);
                var resultado = await MesaServicio.CobrarFacturaAsync(facturaDTO);
                
                
                // A rejected charge is reported, and the table stays occupied.
                if (!resultado.Success)
                {
                    EstadoGlobalService.Notificar("❌ Error al procesar el cobro a crédito: " + resultado.MensajeError, "error");
                    return;
                }

                // After a successful charge, TicketBAI waits for the QR and prints; without it,
                // only an informational notice is shown.
                if (facturaDTO.RepetirFactura && usarImpresoraBT && esTbai)
                {
                    var qrTbaiBtCredito = await EsperarQrFiscalTbaiBtAsync();
                    if (string.IsNullOrWhiteSpace(qrTbaiBtCredito))
                    {
                        EstadoGlobalService.Notificar(
                            "⚠️ Cobro realizado, pero no se obtuvo QR TicketBAI para impresión BT.", "info");
                    }
                    else
                    {
                        await ImprimirFacturaBtDesdeCobroAsync(facturaDTO, qrTbaiBtCredito);
                    }
                }

                // Released through the retry wrapper before the success message and navigation.
                await EjecutarConReintento(() => MesaServicio.DesocuparMesaAsync(MesaNumero, localyTpv), null, nameof(ProcesarCobroCredito));


                EstadoGlobalService.Notificar("✅ Cobro a crédito realizado con éxito.", "success");


                if (EstadoGlobalService.SalonActivo == 0)
                    NavigationManager.NavigateTo($"/listamesas/{MesaNumero}");
                else
                    NavigationManager.NavigateTo("/salones");

            }
            catch (Exception ex)
            {
                EstadoGlobalService.Notificar("❌ Error al procesar el cobro a crédito: " + ex.Message, "error");
                Logger.LogError(ex, "❌(Cobro_Credito_Exception) Mesa:{Mesa} Msg:{Msg}",
                    MesaNumero,
                    ex.Message
                );
            }
            finally
            {
                cobrando = false;
                StateHasChanged();
            }
        }


        // Método para cancelar
        private async Task Cancel()
        {
            await EjecutarConReintento(() => MesaServicio.DesocuparMesaAsync(MesaNumero, localyTpv), null, nameof(Cancel));


            if (EstadoGlobalService.SalonActivo == 0)
                NavigationManager.NavigateTo($"/listamesas/{MesaNumero}");
            else
                NavigationManager.NavigateTo("/salones");
        }


        /// <summary>
        /// Inserta en la cuenta de la mesa una línea "a cuenta" con el importe
        /// cobrado parcialmente con Dojo (Split Bill), en negativo.
        /// </summary>
        /// <param name="totalCobrado">Total que ha pagado el cliente (incluye IVA + propina)</param>
        /// <param name="propina">Propina facturada por Dojo</param>
        private async Task InsertarLineaACuentaAsync( double totalCobrado, double propina)
        {
            var pedido = new PedidoDTO
            {
                CodigoProducto = 999999999970d, // 👈 ID reservado para cobro "a cuenta"
                Nombre = "A cuenta en tarjeta",           // 👈 Nombre a mostrar
                Cantidad = 0,                   // 👈 Sin cantidad
                PrecioUnitario = Math.Round(totalCobrado*-1, 2),
                ImporteLinea = Math.Round(totalCobrado*-1, 2),
                Tipo = "E",                // 👈 Línea especial
                Grupo = 0,                 // 👈 Para que no se asocie a ningún grupo
                TipoIVA = 0,               // 👈 Exento de IVA
                NrMesa = MesaNumero,           // 👈 Asignar a la misma mesa
                NrTienda = localyTpv.Local,       // 👈 Local correcto
                Propina = propina             // 👈 Guardamos propina facturada por Dojo (solo informativo)
            };

            await MesaServicio.InsertarLineaACuentaAsync(pedido);
        }
        

        /// <summary>
        /// Copies the terminal's identifiers, authorization code, transaction id and raw data into
        /// an operation record for this table and terminal. A missing operation date falls back to
        /// the device's local current time.
        /// </summary>
        private async Task RegistrarOperacionDojoAsync(DojoCobroResultado resultadoDojo)
        {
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
