/*
 * Holds data carried as JSON between the app and its server for tables, orders, invoices, products
 * and payments. The types hold no logic. Properties marked JsonIgnore are read-only aliases
 * computed from a stored property, so they are never written out, and a JSON field with the alias
 * name is not read back. LocalyTpvDTO identifies the shop and terminal and is nested in requests
 * such as FacturaDTO, CambioMesaDTO and MensajeCocinaDTO, while PedidoDTO order lines travel
 * inside FacturaDTO.Lineas. Non-nullable strings and lists start as empty values, so a new object
 * never holds null there unless a caller or the JSON sets it.
 */
using System.Text.Json.Serialization;

namespace Maitre7Shared.Models.DTOs
{
    /// <summary>
    /// Only Local, NrTPV and Identificador are serialized. The five aliases always follow them, so
    /// setting Local changes nrLocal, Tienda and Serie at once.
    /// </summary>
    public class LocalyTpvDTO
    {
        public int Local { get; set; }
        public int NrTPV { get; set; }
        public string? Identificador { get; set; }

        // The services name the same two values in their routes.
        [JsonIgnore] public int nrLocal => Local;
        [JsonIgnore] public int nrTpv => NrTPV;
        /// <summary>
        /// Tienda and Serie both read Local, and Mesa reads NrTPV, not a table number: with Local 3
        /// and NrTPV 7, Tienda and Serie are 3 and Mesa is 7.
        /// </summary>
        [JsonIgnore] public int Tienda => Local;
        [JsonIgnore] public int Serie => Local;
        [JsonIgnore] public int Mesa => NrTPV;
    }

    /// <summary>
    /// Here Tienda and Clave are stored, serialized fields, unlike the computed Tienda alias of
    /// LocalyTpvDTO.
    /// </summary>
    public class TPVDto
    {
        public int Tienda { get; set; }
        public int Clave { get; set; }
        public string Nombre { get; set; } = "";
    }

    public class LocalDTO
    {
        public int CodLocal { get; set; }
        public string NombreLocal { get; set; } = "";
    }

    public class CamareroDTO
    {
        public int Cajero { get; set; }
        public string Nombre { get; set; } = "";
        public int Huella { get; set; }
        public string FotoCajero { get; set; } = "";
        public string Permisos { get; set; } = "";
        public int NivPrecio { get; set; }
    }

    public class ParametroDTO
    {
        public string EmpOpciones { get; set; } = "";
        public int EmpTarifa { get; set; }
        public int MaximoMesas { get; set; }
        public int MesasSalones { get; set; }
        public int BotonEnvia { get; set; }
        public int TamanoLetra { get; set; }
        public int TipoCobroAceptado { get; set; }
        public int Usuario { get; set; }
        public string EmpImpresionCocina { get; set; } = "";
        /// <summary>
        /// Both printer lists start empty but hold different element types: ImpresorasPedidos holds
        /// strings and ImpresorasControl holds short numbers, so a value must be converted to move
        /// between them.
        /// </summary>
        public List<string> ImpresorasPedidos { get; set; } = new();
        public List<short> ImpresorasControl { get; set; } = new();
        public string TipoDesglose { get; set; } = "";
        public string DescripcionImpuesto { get; set; } = "";
        public bool TieneVerifactu { get; set; }
        public bool EsTbai { get; set; }
        public int MotivoAnulacion { get; set; }
    }

    /// <summary>
    /// Holds five header lines and twelve footer lines, each nullable; a line the JSON does not
    /// carry stays null rather than empty.
    /// </summary>
    public class CabeceraPieFacturaDTO
    {
        public string? Cabecera1 { get; set; }
        public string? Cabecera2 { get; set; }
        public string? Cabecera3 { get; set; }
        public string? Cabecera4 { get; set; }
        public string? Cabecera5 { get; set; }
        public string? Pie1 { get; set; }
        public string? Pie2 { get; set; }
        public string? Pie3 { get; set; }
        public string? Pie4 { get; set; }
        public string? Pie5 { get; set; }
        public string? Pie6 { get; set; }
        public string? Pie7 { get; set; }
        public string? Pie8 { get; set; }
        public string? Pie9 { get; set; }
        public string? Pie10 { get; set; }
        public string? Pie11 { get; set; }
        public string? Pie12 { get; set; }
    }

    public class DojoInfoDTO
    {
        public bool DojoActivo { get; set; }
        public int ClaveTarjeta { get; set; }
        public string NombreTarjeta { get; set; } = "";
        public string AppDojo { get; set; } = "";
    }

    public class SalonDTO
    {
        public int NrSalon { get; set; }
        public string Nombre { get; set; } = "";
        public int NivPrecio { get; set; }
    }

    public class TarjetaDTO
    {
        public int Clave { get; set; }
        public string? Descripcion { get; set; }
        public int Propina { get; set; }
    }

    public class ClienteDTO
    {
        /// <summary>
        /// The client code is a double, as are FacturaDTO.Cliente and the nullable MesaDTO.Cliente
        /// and ClienteFijo.
        /// </summary>
        public double Cliente { get; set; }
        public string Nombre { get; set; } = "";
        public int NivPrecio { get; set; }
        public double Descuento { get; set; }
        public string? Domicilio { get; set; }
        public string? Dni { get; set; }
        public string? Poblacion { get; set; }
        public string? Provincia { get; set; }
        public int CodPostal { get; set; }
        public string? Telefono { get; set; }

        /// <summary>
        /// Codigo is only a read alias of Cliente. JSON carries the value under Cliente, and a
        /// field named Codigo in incoming JSON is not bound here.
        /// </summary>
        [JsonIgnore] public double Codigo => Cliente;
    }

    public class GrupoDTO
    {
        public int Grupo { get; set; }
        public double GrupoMayor { get; set; }
        public string Nombre { get; set; } = "";
        public string? Boton { get; set; }
        public string? OculDias { get; set; }
        public int ConSubGrupo { get; set; }
        /// <summary>
        /// SubGrupos nests GrupoDTO in itself, so a tree of any depth can arrive. It is null, not
        /// empty, when absent, and ConSubGrupo is a separate int that the type does not keep in
        /// step with the list.
        /// </summary>
        public List<GrupoDTO>? SubGrupos { get; set; }
        public string? FotoGrupo { get; set; }
    }

    public class ProductoDTO
    {
        /// <summary>
        /// Codigo is a double, while Grupo, Grupo2, GrupoCocina and EsperaCocina are short. Those
        /// fields cannot hold values outside -32768 to 32767, and System.Text.Json rejects such
        /// numbers when reading.
        /// </summary>
        public double Codigo { get; set; }
        public string Nombre { get; set; } = "";
        public string? Boton { get; set; }
        public string? Tipo { get; set; }
        public short Grupo { get; set; }
        public short Grupo2 { get; set; }
        public int GrupoAsociado { get; set; }
        public short GrupoCocina { get; set; }
        public short EsperaCocina { get; set; }
        public string? Cocina { get; set; }
        public string? OculDias { get; set; }
        public double Precio { get; set; }
        public double Precio1 { get; set; }
        public double Precio2 { get; set; }
        public double Precio3 { get; set; }
        public string? Tama0 { get; set; }
        public string? Tama1 { get; set; }
        public string? Tama2 { get; set; }
        public string? Tama3 { get; set; }
        public bool Activa0 { get; set; }
        public bool Activa1 { get; set; }
        public bool Activa2 { get; set; }
        public bool Activa3 { get; set; }
        public double PrecioP1 { get; set; }
        public double PrecioP11 { get; set; }
        public double PrecioP12 { get; set; }
        public double PrecioP13 { get; set; }
        public double PrecioP2 { get; set; }
        public double PrecioP21 { get; set; }
        public double PrecioP22 { get; set; }
        public double PrecioP23 { get; set; }
        public double PrecioP3 { get; set; }
        public double PrecioP31 { get; set; }
        public double PrecioP32 { get; set; }
        public double PrecioP33 { get; set; }
        public int PVPManual { get; set; }
        public int Peso { get; set; }
        public int LimiteDia { get; set; }
        public int UndLimite { get; set; }
        public int MaximoProductos { get; set; }
        public string? Enlazar { get; set; }
        public int DetallaMenuFactura { get; set; }
        public int NoSuma { get; set; }
        public int Bolsa { get; set; }
        public int IvaVenta { get; set; }
        public int NoImprimirFactura { get; set; }
        public string? Alergenos { get; set; }
        public string? Chef { get; set; }
        public string? FotoPlato { get; set; }
        /// <summary>
        /// Menus is null when no menu lines are sent; each MenuDTO carries its own prices, group
        /// and kitchen fields.
        /// </summary>
        public List<MenuDTO>? Menus { get; set; }
    }

    /// <summary>
    /// CodigoMenu is a double like ProductoDTO.Codigo, while CodigoProductoMenu is an int.
    /// </summary>
    public class MenuDTO
    {
        public double CodigoMenu { get; set; }
        public int CodigoProductoMenu { get; set; }
        public string NombreProductoMenu { get; set; } = "";
        public int CodigoGrupoMenu { get; set; }
        public string NombreGrupoMenu { get; set; } = "";
        public int NrLinea { get; set; }
        public int Cantidad { get; set; }
        public string? TipoEscan { get; set; }
        public int Grupo { get; set; }
        public double Precio { get; set; }
        public double Precio1 { get; set; }
        public double Precio2 { get; set; }
        public double Precio3 { get; set; }
        public string? Cocina { get; set; }
        public int TipoIVA { get; set; }
        public short GrupoCocina { get; set; }
    }

    /// <summary>
    /// Quantities and amounts on a line are doubles, so binary rounding applies if they are added:
    /// 0.1 + 0.2 gives 0.30000000000000004.
    /// </summary>
    public class PedidoDTO
    {
        public int Linea { get; set; }
        public double CodigoProducto { get; set; }
        public string Nombre { get; set; } = "";
        public string? Tipo { get; set; }
        public double Cantidad { get; set; }
        public double PrecioUnitario { get; set; }
        public double ImporteLinea { get; set; }
        public double PrecioReal { get; set; }
        public int PrecioNivel { get; set; }
        public int Grupo { get; set; }
        public int GrupoAsociado { get; set; }
        public short GrupoCocina { get; set; }
        public string? Cocina { get; set; }
        public short EsperaCocina { get; set; }
        public short Separa { get; set; }
        public int TipoIVA { get; set; }
        public int TipMenu { get; set; }
        public double CodigoMenuPadre { get; set; }
        public int Tamano { get; set; }
        public int Peso { get; set; }
        public string? UnidadPeso { get; set; }
        public double PesoRegistrado { get; set; }
        public int LimiteDia { get; set; }
        public int NrMesa { get; set; }
        public int NrTienda { get; set; }
        public int Camarero { get; set; }
        public double Descuento { get; set; }
        public double Propina { get; set; }
        public double Articulo2 { get; set; }
        public int ProductoInvitado { get; set; }
        public int NoImprimirFactura { get; set; }
        public bool Servido { get; set; }
        public bool LineaNegativa { get; set; }
        public int LineaOriginal { get; set; }
        public string? TipoDevolucion { get; set; }
        public string? MotivoAnulacion { get; set; }
        public bool ReemplazoPendiente { get; set; }
        public bool PuedeSerAsociado { get; set; }
        public bool EsAsociado { get; set; }

        /// <summary>
        /// Codigo reads CodigoProducto, so PedidoDTO and ProductoDTO both expose a double Codigo.
        /// Codigo is not serialized; only CodigoProducto crosses the wire.
        /// </summary>
        [JsonIgnore] public double Codigo => CodigoProducto;
    }

    public class MesaDTO
    {
        public int NrMesa { get; set; }
        public int NrTienda { get; set; }
        public int NrSalon { get; set; }
        public int MesTop { get; set; }
        public int MesLef { get; set; }
        /// <summary>
        /// Hora and FechaDia are kept as text, so no date parsing or time zone handling happens in
        /// this type.
        /// </summary>
        public string? Hora { get; set; }
        public string? FechaDia { get; set; }
        public double Importe { get; set; }
        public int NrFactura { get; set; }
        /// <summary>
        /// Cliente and ClienteFijo are nullable, so null is a different state from a client code of
        /// 0.
        /// </summary>
        public double? Cliente { get; set; }
        public double? ClienteFijo { get; set; }
        public int Cubiertos { get; set; }
        public string? Etiqueta { get; set; }
        public int FijaEtiqueta { get; set; }
        public string? ClavePYC { get; set; }
        public int NivPrecio { get; set; }
        public double Incremento { get; set; }
        public double Articulo2 { get; set; }
        public bool TieneReservaHoy { get; set; }
        public string? TextoReserva { get; set; }
        public string? TextoReservas { get; set; }
        public int NrLineaReserva { get; set; }
        public int PersonasReserva { get; set; }
    }

    public class FacturaDTO
    {
        public int NrMesa { get; set; }
        /// <summary>
        /// LocalyTpv starts as a new LocalyTpvDTO with Local and NrTPV at 0, so an unset request
        /// names shop 0 and terminal 0 rather than failing on null.
        /// </summary>
        public LocalyTpvDTO LocalyTpv { get; set; } = new();
        public int Camarero { get; set; }
        public double Cliente { get; set; }
        /// <summary>
        /// TipoCobro is a short while TiposCobro is an int-based enum, so a cast is needed:
        /// (short)TiposCobro.Efectivo gives 12.
        /// </summary>
        public short TipoCobro { get; set; }
        public int ClaveTarjeta { get; set; }
        public string? NombreCobro { get; set; }
        public double ImporteFactura { get; set; }
        public double Entregado { get; set; }
        public double CambioFactura { get; set; }
        /// <summary>
        /// Propina is nullable, so no tip (null) differs from a tip of 0. NrFacturaPreasignada
        /// works the same way against NrFactura, whose default is 0.
        /// </summary>
        public double? Propina { get; set; }
        public bool RepetirFactura { get; set; }
        public bool ImpresoraBT { get; set; }
        public bool TieneMonitor { get; set; }
        public bool TieneVerifactu { get; set; }
        public bool ActivadoImprimirProforma { get; set; }
        public bool EsDojo { get; set; }
        public bool ImprimirTextoRecibo { get; set; }
        public string? TextoReciboDojo { get; set; }
        /// <summary>
        /// Lineas is null unless set, unlike the initialised Productos list of
        /// CambioMesaConProductosDTO.
        /// </summary>
        public List<PedidoDTO>? Lineas { get; set; }
        public bool EsDivisionMesa { get; set; }
        public int MesaFicticiaVF { get; set; }
        public int NrFactura { get; set; }
        public int? NrFacturaPreasignada { get; set; }
        public string? SeriePreasignada { get; set; }
    }

    /// <summary>
    /// Has the same shape as CambioMesaConProductosDTO without the product lines, plus the waiter
    /// and two flags. The nested property is spelled localyTpv in lower case, so under default
    /// options its JSON name differs from FacturaDTO's LocalyTpv.
    /// </summary>
    public class CambioMesaDTO
    {
        public LocalyTpvDTO localyTpv { get; set; } = new();
        public int MesaOrigen { get; set; }
        public int MesaDestino { get; set; }
        public int Camarero { get; set; }
        public bool TieneVeriFactu { get; set; }
        public bool TieneMonitor { get; set; }
    }

    public class OcuparMesaConReservaDTO
    {
        public int NrMesa { get; set; }
        public LocalyTpvDTO LocalyTpv { get; set; } = new();
        public bool ConfirmarReserva { get; set; }
        public int NrLineaReserva { get; set; }
    }

    public class OcuparMesaConReservaResultadoDTO
    {
        public int ComensalesReserva { get; set; }
        public string? ObservacionesReserva { get; set; }
        /// <summary>
        /// The client code is a double, as in ClienteDTO, and the advance and article values are
        /// doubles that stay 0 when not sent.
        /// </summary>
        public double CodigoClienteReserva { get; set; }
        public double AnticipoReserva { get; set; }
        public double ArticuloReserva { get; set; }
    }

    public class MensajeCocinaDTO
    {
        public string Mensaje { get; set; } = "";
        public int Cajero { get; set; }
        public LocalyTpvDTO LocalyTpv { get; set; } = new();
    }

    public class OperacionDojoDTO
    {
        public int NrTienda { get; set; }
        public int NrTPV { get; set; }
        public int NrMesa { get; set; }
        public string? IdentificadorRTS { get; set; }
        public string? CodigoAutorizacion { get; set; }
        public string? NumeroOperacionBanco { get; set; }
        /// <summary>
        /// FechaOperacion is a non-nullable DateTime, so an unset value is DateTime.MinValue.
        /// DojoCobroResultado.FechaOperacion is nullable, so copying from it needs a fallback for
        /// null.
        /// </summary>
        public DateTime FechaOperacion { get; set; }
        public string? DatosExtras { get; set; }
    }

    /// <summary>
    /// Only two payment codes are named. Any other number still casts to TiposCobro without error;
    /// for example, (TiposCobro)5 prints as 5.
    /// </summary>
    public enum TiposCobro { Efectivo = 12, Intercambio = 23 }

    public static class CABECERA
    {
        public static class NivelPrecios
        {
            /// <summary>
            /// Defines price levels 1 to 4 as plain int constants, so they compare with any int
            /// field without a cast; there is no level 0.
            /// </summary>
            public const int Uno = 1, Dos = 2, Tres = 3, Cuatro = 4;
        }
    }
}
