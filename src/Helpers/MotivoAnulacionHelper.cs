using System.Collections.Generic;

namespace PrivoLor.Helpers
{
    public static class MotivoAnulacionHelper
    {
        /// <summary>
        /// Enum explícito para los motivos de anulación.
        /// </summary>
        public enum MotivoAnulacion
        {
            /// <summary>
            /// The numbers must match the keys in ObtenerTexto and ListaMotivos.
            /// </summary>
            ErrorTecleo = 1,
            AnulaCliente = 2,
            MalEstado = 3,
            ErrorCliente = 4,
            PreparadoTarde = 5,
            NoServido = 6,
            NoDisponible = 7
        }

        /// <summary>
        /// Devuelve el texto correspondiente a cada opción del motivo de anulación.
        /// </summary>
        public static string ObtenerTexto(int indice) => indice switch
        {
            1 => "Error Tecleo",
            2 => "Anula Cliente",
            3 => "Mal Estado",
            4 => "Error Cliente",
            5 => "Preparado Tarde",
            6 => "No servido",
            7 => "No disponible",
            _ => "Anulación de producto"
        };

        /// <summary>
        /// Lista de motivos pensada para combos: (Id/índice, Texto).
        /// </summary>
        public static IReadOnlyList<(int Id, string Texto)> ListaMotivos { get; } = new List<(int, string)>
        {
            (1, ObtenerTexto(1)),
            (2, ObtenerTexto(2)),
            (3, ObtenerTexto(3)),
            (4, ObtenerTexto(4)),
            (5, ObtenerTexto(5)),
            (6, ObtenerTexto(6)),
            (7, ObtenerTexto(7))
        };
    }
}
