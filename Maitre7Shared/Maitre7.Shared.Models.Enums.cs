/*
 * Holds table-list filters and tablet kitchen print modes; the print modes are numbered from 1, so
 * 0 names neither mode.
 */
namespace Maitre7.Shared.Models.Enums
{
    public enum FiltroMesas { Salon, Todas, Ocupadas, Facturadas, Libres }

    public enum ModoImpresionCocinaTablet { Sin_Agrupacion = 1, Mantenerlas_Aparte = 2 }
}
