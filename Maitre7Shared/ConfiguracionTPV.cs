namespace Maitre7Shared.Models.DTOs
{
    /// <summary>
    /// The terminal's configuration: the fields of the first ParametroDTO, set by
    /// EstadoGlobalService.EstablecerConfiguracionTPV.
    /// </summary>
    public class ConfiguracionTPV : ParametroDTO
    {
        /// <summary>
        /// Position of each option in EmpOpciones, a string where '1' marks the option as active.
        /// </summary>
        private static readonly Dictionary<string, int> _opciones = new()
        {
            ["ControlCajeroPresencia"] = 0,
            ["RepetirFacturaCobro"] = 1,
            ["ImprimirNotaCobroProforma"] = 2,
            ["HistoricoDevoluciones"] = 3,
            ["HistoricoTeclaCDevoluciones"] = 4,
            ["PedirComensalesAlAbrir"] = 5,
            ["ConfirmarPrecioCero"] = 6,
            ["ImprimirEtiquetaEnLugarDeNroMesaCuandoExista"] = 7,
        };

        public bool EstaActivo(string opcion)
        {
            // An unknown option, or a string too short to hold its position, counts as inactive.
            return _opciones.TryGetValue(opcion, out var posicion)
                && posicion < (EmpOpciones?.Length ?? 0) && EmpOpciones![posicion] == '1';
        }

        /// <summary>
        /// The kitchen print mode is the first digit of EmpImpresionCocina: 0 groups, 1 and 2 do
        /// not (ModoImpresionCocinaTablet).
        /// </summary>
        public int ObtenerModoImpresionCocina()
        {
            return EmpImpresionCocina is { Length: > 0 } cadena && char.IsDigit(cadena[0]) ? cadena[0] - '0' : 0;
        }
    }
}
