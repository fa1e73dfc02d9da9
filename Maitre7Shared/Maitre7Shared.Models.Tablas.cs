/*
 * Holds lookup rows: a menu grouping's key and name, and a tax code with its double value.
 */
namespace Maitre7Shared.Models.Tablas
{
    public class AgrupacionMenuModel
    {
        public int Clave { get; set; }
        public string Nombre { get; set; } = "";
    }

    public class ImpuestoModel
    {
        public int CodImpuesto { get; set; }
        public double Impuesto { get; set; }
    }
}
