/*
 * Holds result wrappers for operations, a few request bodies for terminal settings and table
 * moves, and the outcome of a Dojo card payment. OperacionResultado and its generic form are meant
 * to be built through Ok and Fail. The table move request reuses LocalyTpvDTO and PedidoDTO from
 * the Maitre7Shared.Models.DTOs namespace imported here.
 */
using Maitre7Shared.Models.DTOs;

namespace Maitre7.Shared.Models.DTOs
{
    public class OperacionResultado
    {
        public bool Success { get; set; }
        public string? MensajeError { get; set; }

        public static OperacionResultado Ok() => new() { Success = true };
        /// <summary>
        /// Success is left at its default of false and the message may be null, so callers must
        /// test Success rather than MensajeError.
        /// </summary>
        public static OperacionResultado Fail(string? mensajeError = null) => new() { MensajeError = mensajeError };
    }

    public class OperacionResultado<T>
    {
        public bool Success { get; set; }
        public T? Valor { get; set; }
        public string? MensajeError { get; set; }

        public static OperacionResultado<T> Ok(T valor) => new() { Success = true, Valor = valor };
        /// <summary>
        /// On failure Valor stays default(T), which is null for reference types and zero for
        /// numbers, so it only means something when Success is true.
        /// </summary>
        public static OperacionResultado<T> Fail(string? mensajeError = null) => new() { MensajeError = mensajeError };
    }

    public class ActualizarTamanoLetraRequestDTO
    {
        public int Local { get; set; }
        public int NrTPV { get; set; }
        public int TamanoLetra { get; set; }
    }

    public class ActualizarImpresionCocinaRequestDTO
    {
        public string Cadena { get; set; } = "";
        public int Local { get; set; }
        public int NrTPV { get; set; }
    }

    public class CambioMesaConProductosDTO
    {
        public LocalyTpvDTO localyTpv { get; set; } = new();
        public int MesaOrigen { get; set; }
        public int MesaDestino { get; set; }
        public List<PedidoDTO> Productos { get; set; } = new();
    }

    public enum DojoEstado { Exito, Fallido, Cancelado, Timeout, NoSoportado, NoExiste }

    public class DojoCobroResultado
    {
        /// <summary>
        /// Estado defaults to Exito, the enum's first member with value 0, so a result built
        /// without setting Estado reads as a success.
        /// </summary>
        public DojoEstado Estado { get; set; }
        public string Detalle { get; set; } = "";
        public bool SplitBill { get; set; }
        public bool PagoCompleto { get; set; }
        public double TotalCobrado { get; set; }
        public double Propina { get; set; }
        public DateTime? FechaOperacion { get; set; }
        public string? IdTransaccion { get; set; }
        public string? TerminalId { get; set; }
        public string? MerchantId { get; set; }
        public string? CodigoAutorizacion { get; set; }
        public string? IdentificadorRTS { get; set; }
        public string? ReciboCliente { get; set; }
        public string? ReciboComercio { get; set; }
        public string? CodigoResultado { get; set; }
        public string? DetalleResultado { get; set; }
        public string? MensajeError { get; set; }
        public string? RawData { get; set; }
        public string? TipoTarjeta { get; set; }
        public string? ModoEntrada { get; set; }
        public string? Pan { get; set; }
        public string? NombreTarjeta { get; set; }
        public string? MetodoVerificacion { get; set; }
    }
}
