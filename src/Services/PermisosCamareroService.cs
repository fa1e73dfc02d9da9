/*
 * Decodes a waiter's permission string, in which each character position is one flag and '1' means
 * granted. A fixed table maps each permission key to its character position and display text. One
 * method checks a single key. The other two scan the whole table and return either the display
 * texts or the keys of every granted permission. Characters past the end of the string count as
 * not granted, so a shorter string simply grants fewer permissions.
 */
using System.Collections.Generic;
using System.Linq;

namespace PrivoLor.Services
{
    public class PermisosCamareroService : IPermisosCamareroService
    {
        /// <summary>
        /// Table entry holding the zero-based character index to read in the permission string and
        /// the label returned for display.
        /// </summary>
        private class Permiso
        {
            public int Posicion { get; set; }
            public string Texto { get; set; }
        }

        /// <summary>
        /// Keyed by permission name. Positions 20 and 24 have no entry, so those characters are
        /// never inspected. Position 29 is the highest, so a string needs at least 30 characters to
        /// cover every flag.
        /// </summary>
        private readonly Dictionary<string, Permiso> _permisos = new()
        {
            ["UsuarioMaster"] = new() { Posicion = 0, Texto = "Usuario Master" },
            ["AperturaCajon"] = new() { Posicion = 1, Texto = "Apertura de Cajón" },
            ["NoAperturaSinVentas"] = new() { Posicion = 2, Texto = "Desactivar apertura sin ventas" },
            ["CambioPrecios"] = new() { Posicion = 3, Texto = "Cambio de Precios" },
            ["CobroCreditos"] = new() { Posicion = 4, Texto = "Cobro de Créditos" },
            ["DevolucionesVentas"] = new() { Posicion = 5, Texto = "Devoluciones de Ventas" },
            ["NoCorrecciones"] = new() { Posicion = 6, Texto = "Desactivar tecla Correcciones" },
            ["NoReimpresion"] = new() { Posicion = 7, Texto = "Desactivar reimpresión de facturas" },
            ["NoEnvioCocina"] = new() { Posicion = 8, Texto = "Desactivar envíos a cocina" },
            ["NoCobroTickets"] = new() { Posicion = 9, Texto = "Desactivar cobro de tickets" },
            ["VerSubtotalesTelecomanda"] = new() { Posicion = 10, Texto = "Visualizar subtotales en telecomandas" },
            ["CobroTelecomanda"] = new() { Posicion = 11, Texto = "Cobro desde telecomandas" },
            ["NoImpresionTelecomanda"] = new() { Posicion = 12, Texto = "Desactivar impresión en telecomandas" },
            ["NoConsultaArticulos"] = new() { Posicion = 13, Texto = "Desactivar consulta de artículos" },
            ["NoModificarFacturas"] = new() { Posicion = 14, Texto = "Desactivar modificación de facturas" },
            ["NoCobrosNegativo"] = new() { Posicion = 15, Texto = "Desactivar cobros en negativo" },
            ["NoDescuentos"] = new() { Posicion = 16, Texto = "Desactivar descuentos" },
            ["DivisionComandas"] = new() { Posicion = 17, Texto = "Activar división de comandas" },
            ["PagosCaja"] = new() { Posicion = 18, Texto = "Realizar pagos por caja" },
            ["EmpleadoInvisible"] = new() { Posicion = 19, Texto = "Empleado invisible" },

            ["AnularPedidoCocina"] = new() { Posicion = 21, Texto = "Anular pedidos a cocina" },
            ["BorrarLineasOtros"] = new() { Posicion = 22, Texto = "Borrar líneas de otros cajeros" },
            ["OcultarImportesTickets"] = new() { Posicion = 23, Texto = "Ocultar importes en tickets" },

            ["NoCobroTarjeta"] = new() { Posicion = 25, Texto = "Desactivar cobro con tarjeta" },
            ["PermitirPrecioCero"] = new() { Posicion = 26, Texto = "Permitir cambio de precio si es 0" },
            ["NoCobroEfectivo"] = new() { Posicion = 27, Texto = "Desactivar cobro en efectivo" },
            ["DesactivarImpresionProforma"] = new() { Posicion = 28, Texto = "Desactivar imprimir notas de cobro proforma en mesas" },

            ["PermiteImprimirNotasCobro"] = new() { Posicion = 29, Texto = "Permite imprimir notas de cobro desde telecomandas" },

        };


        /// <summary>
        /// Comprueba si un permiso está activo
        /// </summary>
        public bool TienePermiso(string permisos, string nombrePermiso)
        {
            // Null, empty or whitespace-only strings grant nothing, and this check runs before any
            // lookup.
            if (string.IsNullOrWhiteSpace(permisos))
                return false;

            // Unknown names return false rather than throwing. Lookup uses the default string
            // comparer, which is case-sensitive.
            if (!_permisos.TryGetValue(nombrePermiso, out var permiso))
                return false;

            // The bounds check comes first. With permisos "0101", CambioPrecios (position 3) reads
            // '1' and is granted, while DivisionComandas (position 17) lies past the end and gives
            // false. Any character other than '1' counts as off.
            return permiso.Posicion < permisos.Length && permisos[permiso.Posicion] == '1';
        }

        /// <summary>
        /// Devuelve la lista de permisos activos como texto
        /// </summary>
        public List<string> ObtenerTextosPermisosActivos(string permisos)
        {
            // Applies the same position test as TienePermiso, but to every table entry, and maps
            // each match to its display text. There is no blank-string guard here, so an empty
            // string yields an empty list and only the length check guards indexing.
            return _permisos
                .Where(p => p.Value.Posicion < permisos.Length && permisos[p.Value.Posicion] == '1')
                .Select(p => p.Value.Texto)
                .ToList();
        }

        /// <summary>
        /// Devuelve los nombres de propiedades activas
        /// </summary>
        public List<string> ObtenerNombresPermisosActivos(string permisos)
        {
            // Applies the same filter as the text list but returns the dictionary keys, which are
            // the names TienePermiso accepts. For "11" the result holds UsuarioMaster and
            // AperturaCajon.
            return _permisos
                .Where(p => p.Value.Posicion < permisos.Length && permisos[p.Value.Posicion] == '1')
                .Select(p => p.Key)
                .ToList();
        }


    }
}
