/*
 * Static helpers for the TPV screens cover several jobs. One validates the session, table
 * ownership and print permissions before printing, and another computes a VAT amount. Others
 * detect a configured Bluetooth printer, poll the server until a VeriFactu QR is ready, print over
 * Bluetooth, and mark a table as printed afterwards. The validation and printing helpers report
 * problems through IEstadoGlobalService notifications and boolean results, while the QR and
 * marking helpers only log failures. The marking step obtains a "Serie/Nr" invoice string from the
 * server and parses it before sending the mark request.
 */
using Maitre7.Shared.Models.DTOs;
using Maitre7Shared.Models.DTOs;
using Maitre7Shared.Models.Tablas;
using PrivoLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Storage;
using System.Diagnostics;

namespace PrivoLor.Helpers
{
    public static class FuncionesComunesHelper
    {
        /// <summary>
        /// Valida sesión y estado de mesa antes de imprimir.
        /// Puede usarse desde ListaMesas o desde CobrarServicio.
        /// </summary>
        public static async Task<bool> ValidarAntesDeImprimirAsync(
            string tipo,
            int numeroMesa,
            LocalyTpvDTO localyTpv,
            IEstadoGlobalService estado,
            NavigationManager navigation,
            IMesaServicio mesaService,
            IIdentificadorDispositivoService identificadorService,
            IInicioService inicioService)
        {
            // Validation order is session first, then table ownership on the server, then print
            // permissions, and last the table-number check. A session failure returns false
            // without a notification here, because the session helper handles notifying.
            var sesionResult =
                await ValidacionDispositivoHelper.ValidarSesionActivaConResultadoAsync(
                    identificadorService,
                    inicioService,
                    localyTpv,
                    estado);

            if (!sesionResult.Success || !sesionResult.Valor)
            {
                // Both a failed call and a successful result whose value is false stop the print.
                return false;
            }

            var mesaResult =
                await mesaService.ObtenerTerminalOcupacionAsync(numeroMesa, localyTpv);

            if (!mesaResult.Success)
            {
                estado.Notificar(
                    mesaResult.MensajeError ?? "Error al comprobar ocupación de mesa.",
                    "error");
                return false;
            }

            // A null or zero value means no other terminal holds the table.
            int? nrTPV = mesaResult.Valor;

            // For example, if this device is terminal 3 and the table is held by terminal 5, the
            // user is warned and sent back to the table list, or to the salons view when a salon
            // is active.
            if (nrTPV.HasValue && nrTPV.Value != 0 && nrTPV.Value != localyTpv.NrTPV)
            {
                estado.Notificar(
                    $"⚠️ Mesa abierta por el terminal {nrTPV.Value}. No es posible imprimir hasta que se cierre.",
                    "error");

                if (estado.SalonActivo == 0)
                    navigation.NavigateTo("/listamesas", forceLoad: false);
                else
                    navigation.NavigateTo("/salones", forceLoad: false);

                return false;
            }

            // Both permission names are read before the checks because the proforma rule combines
            // them.
            bool desactivarImpresora = estado.TienePermiso("NoImpresionTelecomanda");
            bool soloNotaCobro = estado.TienePermiso("PermiteImprimirNotasCobro");

            // Invoices are blocked whenever telecomanda printing is disabled. Proformas are still
            // allowed in that case if the user may print payment notes. Any other tipo passes both
            // checks.
            if (tipo == "Factura" && desactivarImpresora)
            {
                estado.Notificar("No tienes permiso para imprimir facturas desde la telecomanda.", "error");
                return false;
            }

            if (tipo == "Proforma" && desactivarImpresora && !soloNotaCobro)
            {
                estado.Notificar("No tienes permiso para imprimir proformas desde la telecomanda.", "error");
                return false;
            }

            // Table 0 is rejected only after the session and occupancy lookups have run.
            if (numeroMesa == 0)
            {
                estado.Notificar("❌ Debe seleccionar una mesa.", "error");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns 0 when the tax code is not in the list or its rate is 0. With "Desglosado" the
        /// amount includes VAT, so 121 at 21% gives 121*21/121 = 21. Any other value treats the
        /// amount as a net base, so 100 at 21% gives 21. The comparison is exact and
        /// case-sensitive.
        /// </summary>
        public static double CalcularImporteIVA(
            double importe,
            int tipoIVA,
            List<ImpuestoModel> impuestos,
            string tipoDesglose)
        {
            var impuesto = impuestos.FirstOrDefault(i => i.CodImpuesto == tipoIVA);

            if (impuesto == null || impuesto.Impuesto == 0)
                return 0;

            double cuotaIVA = tipoDesglose == "Desglosado"
                ? importe * impuesto.Impuesto / (100 + impuesto.Impuesto)
                : importe * impuesto.Impuesto / 100;

            // The result is rounded to three decimals, with halves rounded away from zero.
            return Math.Round(cuotaIVA, 3, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Reports a Bluetooth printer as active when the MAUI preference "NombreImpresora" holds a
        /// non-blank name.
        /// </summary>
        public static bool EsImpresoraBluetoothActiva()
        {
            string nombreImpresoraBT = Preferences.Get("NombreImpresora", "");
            return !string.IsNullOrWhiteSpace(nombreImpresoraBT);
        }

        /// <summary>
        /// Espera a que el servidor tenga el QR de VeriFactu listo (Estado = 0),
        /// reutilizando las APIs de mesa ya existentes.
        /// </summary>
        public static async Task<string?> EsperarYObtenerQrVFAsync(
            IMesaServicio mesaServicio,
            ILogger logger,
            int nrMesa,
            int nrTienda,
            int maxSegundos = 60,
            int intervaloSegundos = 3)
        {
            // The elapsed time is checked only before each poll, so a slow call can push the total
            // past maxSegundos. With the defaults of 60 and 3, this gives roughly twenty polls. On
            // timeout the method returns null.
            var sw = Stopwatch.StartNew();

            while (sw.Elapsed.TotalSeconds < maxSegundos)
            {
                try
                {
                    var estado = await mesaServicio.ObtenerEstadoQRVFAsync(nrMesa, nrTienda);

                    // El servidor marca 0 cuando el QR está generado
                    if (estado == 0)
                    {
                        // If the state is 0 but the QR text is blank, polling continues instead of
                        // returning.
                        var qrTexto = await mesaServicio.ObtenerQrVFAsync(nrMesa, nrTienda);
                        if (!string.IsNullOrWhiteSpace(qrTexto))
                            return qrTexto;
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and polling goes on, so a failing server only ends the
                    // wait when time runs out.
                    logger.LogWarning(
                        ex,
                        "⚠️ Error consultando estado QRVF (Mesa:{Mesa}, Tienda:{Tienda})",
                        nrMesa,
                        nrTienda);
                }

                await Task.Delay(intervaloSegundos * 1000);
            }

            return null;
        }

        /// <summary>
        /// A MAC address is preferred over a printer name. The MAC call passes the CP437 code page
        /// and two further arguments, while the name call uses the service's defaults. Exceptions
        /// are logged, with the table when one is given, and return false without notifying the
        /// user.
        /// </summary>
        public static async Task<bool> ImprimirBtAsync(
            string textoFactura,
            string? macImpresora,
            string? nombreImpresora,
            IImpresoraBluetoothService impresoraBluetoothService,
            IEstadoGlobalService estadoGlobalService,
            ILogger logger,
            int? mesaSeleccionada = null)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(macImpresora))
                {
                    return await impresoraBluetoothService.ImprimirFacturaESC_POSAsync(
                        textoFactura,
                        macImpresora,
                        "CP437",
                        true,
                        2);
                }

                if (!string.IsNullOrWhiteSpace(nombreImpresora))
                {
                    return await impresoraBluetoothService.ImprimirFacturaESC_POSAsync(
                        textoFactura,
                        nombreImpresora);
                }

                // This is reached only when neither a MAC nor a name is set.
                estadoGlobalService.Notificar("❌ No hay impresora BT configurada.", "error");
                return false;
            }
            catch (Exception ex)
            {
                if (mesaSeleccionada.HasValue)
                    logger.LogError(ex, "🖨️ Error imprimiendo por BT. Mesa:{Mesa}", mesaSeleccionada.Value);
                else
                    logger.LogError(ex, "🖨️ Error imprimiendo por BT.");
                return false;
            }
        }

        /// <summary>
        /// Tras una impresión BT, obtiene solo el número de factura preasignado
        /// (sin reimprimir) y marca la mesa como impresa (Impresa = 1).
        /// </summary>
        public static async Task MarcarMesaBtComoImpresaAsync(
            int nrMesa,
            LocalyTpvDTO localyTpv,
            IMesaServicio mesaServicio,
            ILogger logger)
        {
            // The method never throws. Every failure path, including exceptions, only logs and
            // returns.
            try
            {
                // 1) Construir el FacturaDTO para obtener la factura
                var facturaDto = new FacturaDTO
                {
                    NrMesa = nrMesa,
                    LocalyTpv = localyTpv,
                    NrFactura = 0,          // para obtener "nueva" factura
                    EsDivisionMesa = false  // no aplica en impresión BT simple
                };

                // 2) Obtener "Serie/Nr"
                var resultadoFactura = await mesaServicio.ObtenerFacturaBTAsync(facturaDto);
                if (!resultadoFactura.Success || string.IsNullOrWhiteSpace(resultadoFactura.Valor))
                {
                    logger.LogWarning(
                        "⚠️ No se pudo obtener la factura BT para marcar mesa {Mesa} como impresa: {Error}",
                        nrMesa,
                        resultadoFactura.MensajeError);
                    return;
                }

                // The value is stripped of surrounding double quotes and must split into exactly
                // two parts. For example, "A/125" with quotes gives series A and number 125, while
                // "A/B/3" or "A/x" is logged and abandoned.
                var valor = resultadoFactura.Valor.Trim('"');
                var partes = valor.Split('/');

                if (partes.Length != 2 || !int.TryParse(partes[1], out var nrFactura))
                {
                    logger.LogWarning(
                        "⚠️ Formato de factura BT inesperado '{Valor}' para mesa {Mesa}",
                        resultadoFactura.Valor,
                        nrMesa);
                    return;
                }

                var serie = partes[0];

                // 3) Marcar la mesa como Impresa = 1
                var facturaMarcar = new FacturaDTO
                {
                    NrMesa = nrMesa,
                    LocalyTpv = localyTpv,
                    NrFactura = nrFactura,
                    SeriePreasignada = serie
                };

                // The mark request reuses the parsed series and number so the server ties the
                // Impresa flag to that invoice.
                var resultadoImpresada = await mesaServicio.MarcarMesaComoImpresaAsync(facturaMarcar);
                if (resultadoImpresada.Success)
                {
                    logger.LogInformation(
                        "✅ Mesa {Mesa} marcada como Impresa=1 tras BT (Factura: {Serie}/{Nr})",
                        nrMesa,
                        serie,
                        nrFactura);
                }
                else
                {
                    logger.LogWarning(
                        "⚠️ No se pudo marcar mesa {Mesa} como impresa: {Error}",
                        nrMesa,
                        resultadoImpresada.MensajeError);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(
                    ex,
                    "❌ Error al marcar mesa {Mesa} como impresa tras impresión BT",
                    nrMesa);
            }
        }
    }
}
