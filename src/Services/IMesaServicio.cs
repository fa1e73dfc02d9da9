/*
 * Declares the asynchronous table operations of the client: listing tables, printing invoices and
 * proformas, charging invoices, moving tables with or without their products, occupying and
 * freeing tables, kitchen messages, table labels, QR codes and recording an OperacionDojoDTO. Many
 * calls take a LocalyTpvDTO, several lookups take a plain nrMesa and nrTienda pair, and the rest
 * take a single DTO. Every result is wrapped in OperacionResultado except the two QR lookups near
 * the end, which return bare nullable values.
 */
using MudBlazor;

using System.Collections.Generic;
using System.Threading.Tasks;
using Maitre7.Shared.Models.DTOs;
using Maitre7Shared.Models.DTOs;
using Maitre7Shared.Models.Tablas;

namespace PrivoLor.Services
{
    public interface IMesaServicio
    {
        Task<OperacionResultado<List<MesaDTO>>> ObtenerMesasAsync(LocalyTpvDTO localyTpv, bool soloSalones);
       
        /// <summary>
        /// tipoLinea defaults to "F" here, while ImprimirProformaAsync below has the same
        /// parameters but requires tipoLinea explicitly.
        /// </summary>
        Task<OperacionResultado> ImprimirFacturaAsync(int nrMesa, LocalyTpvDTO localyTpv, int camarero, int impresoraFactura, string tipoLinea = "F");
        Task<OperacionResultado> ImprimirProformaAsync(int nrMesa, LocalyTpvDTO localyTpv, int camarero, int impresoraFactura, string tipoLinea);


        Task<OperacionResultado> CobrarFacturaAsync(FacturaDTO factura);
        Task<OperacionResultado> CobrarFacturaDivisionAsync(FacturaDTO factura);
        Task<OperacionResultado<int>> ObtenerImpresoFacturaAsync(int nrMesa, int nrTienda);
        Task<OperacionResultado<int>> ObtenerNumeroFacturaAsync(int nrMesa, int nrTienda);
        Task<OperacionResultado<double>> ObtenerImporteMesaAsync(int nrMesa, int nrTienda);
        Task<OperacionResultado> CambioMesasAsync(CambioMesaDTO cambioMesa);
        /// <summary>
        /// CambioMesaConProductosDTO is named through Maitre7.Shared.Models.DTOs, one of the two
        /// similarly named DTO namespaces imported above.
        /// </summary>
        Task<OperacionResultado> CambioMesaConProductosAsync(Maitre7.Shared.Models.DTOs.CambioMesaConProductosDTO cambio);
        Task<OperacionResultado<bool>> EsMesaOcupadaAsync(int nrMesa, LocalyTpvDTO localyTpv);
        Task<OperacionResultado> OcuparMesaAsync(int nrMesa, LocalyTpvDTO localyTpv);
        Task<OperacionResultado<OcuparMesaConReservaResultadoDTO>> OcuparMesaConReservaAsync(OcuparMesaConReservaDTO dto);
        Task<OperacionResultado> DesocuparMesaAsync(int nrMesa, LocalyTpvDTO localyTpv);
        Task<OperacionResultado<int>> ObtenerTerminalOcupacionAsync(int nrMesa, LocalyTpvDTO localyTpv);
        Task<OperacionResultado> EnviarMensajeACocinaAsync(MensajeCocinaDTO dto);

        Task<OperacionResultado<double>> ObtenerClienteMesaAsync(int nrMesa, int nrTienda);
        /// <summary>
        /// nrMesa is a double here, while the other table methods take it as an int.
        /// </summary>
        Task<OperacionResultado> ActualizarEtiquetaMesaAsync(LocalyTpvDTO localyTpv, double nrMesa, string nuevaEtiqueta);
        Task<OperacionResultado<string>> ObtenerFacturaBTAsync(FacturaDTO factura);

        Task<OperacionResultado> MarcarMesaComoImpresaAsync(FacturaDTO factura);

        Task<OperacionResultado<string>> GenerarCodigoQRMesaAsync(int nrMesa, LocalyTpvDTO localyTpv);
        Task<OperacionResultado> CancelarQRAsync(int nrMesa, LocalyTpvDTO localyTpv);

        Task<OperacionResultado> InsertarLineaACuentaAsync(PedidoDTO lineaCuenta);
        Task<OperacionResultado> RegistrarOperacionDojoAsync(OperacionDojoDTO operacion);

        Task<OperacionResultado<MesaDTO>> ObtenerInfoMesaAsync(int nrMesa, LocalyTpvDTO localyTpv);
        /// <summary>
        /// This and ObtenerQrVFAsync return bare nullable values with no OperacionResultado, so a
        /// caller gets only a value or null and no error details.
        /// </summary>
        Task<int?> ObtenerEstadoQRVFAsync(int nrMesa, int nrTienda);
        Task<string?> ObtenerQrVFAsync(int nrMesa, int nrTienda);

        /// <summary>Guarda Qr_VF=1 (pendiente) en tablaqrs para indicar que se generará QR después de la división.</summary>
        Task<OperacionResultado<int>> PrepararQrDivisionAsync(FacturaDTO factura);


    }

}
