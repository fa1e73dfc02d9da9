namespace Maitre7Shared.Models.DTOs
{
    /// <summary>
    /// The terminal's configuration, set from the first ParametroDTO by
    /// EstadoGlobalService.EstablecerConfiguracionTPV.
    /// </summary>
    public class ConfiguracionTPV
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

        public string EmpOpciones { get; set; } = "";
        public int EmpTarifa { get; set; }
        public int MaximoMesas { get; set; }
        public int MesasSalones { get; set; }
        public int BotonEnvia { get; set; }
        public int TamanoLetra { get; set; }
        public int TipoCobroAceptado { get; set; }
        public int Usuario { get; set; }
        public string EmpImpresionCocina { get; set; } = "";
        public List<string> ImpresorasPedidos { get; set; } = new();
        public List<short> ImpresorasControl { get; set; } = new();
        public string TipoDesglose { get; set; } = "";
        public string DescripcionImpuesto { get; set; } = "";
        public bool TieneVerifactu { get; set; }
        public bool EsTbai { get; set; }
        public int MotivoAnulacion { get; set; }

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
