/*
 * Builds printable text for invoices, pro-forma bills, ESC/POS QR codes and payment-terminal
 * receipts, and returns strings rather than printing. Two methods read receipt data from an
 * Android Intent, which ties this contract to the Android platform.
 */
using Android.Content;
using Maitre7Shared.Models.DTOs;

namespace PrivoLor.Services
{
    public interface IFacturaPrinterService
    {
        Task<string> GenerarFacturaAsync(
           int nrMesa, LocalyTpvDTO localyTpv, bool usar80mm = false,
           FacturaDTO? factura = null, List<PedidoDTO>? lineas = null, string? qrVF = null);

        Task<string> GenerarProformaAsync(
        int nrMesa, LocalyTpvDTO localyTpv, bool usar80mm = false);
        /// <summary>
        /// By default the module size is 6 and the error-correction level is L, the lowest level QR
        /// codes define.
        /// </summary>
        string GenerarQrEscPos(string contenido, int tamanoModulo = 6, string nivelCorreccion = "L");
        string GenerarRecibosDojo(string reciboCliente, string reciboComercio, bool usar80mm);


        // Para impresora de red (sigue igual)
        string GenerarReciboPlanoDesdeIntent(Intent data, bool esDevolucion);

        // Para impresora datáfono (comercio)
        string GenerarReciboComercioDesdeIntent(Intent data);
    }
}
