/*
 * Declares queries over a permissions string: one named-permission test plus two lists of active
 * entries.
 */
using System.Collections.Generic;

namespace PrivoLor.Services;

public interface IPermisosCamareroService
{
    bool TienePermiso(string permisos, string nombrePermiso);
    List<string> ObtenerTextosPermisosActivos(string permisos);
    List<string> ObtenerNombresPermisosActivos(string permisos);
}
