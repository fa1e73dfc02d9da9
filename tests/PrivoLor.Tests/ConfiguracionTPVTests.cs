/*
 * Checks how ConfiguracionTPV reads its option string one character per option, and how it takes
 * the kitchen print mode from the first character of its setting.
 */
using Maitre7Shared.Models.DTOs;

namespace PrivoLor.Tests;

/// <summary>The rules ConfiguracionTPV carries: option flags by position, kitchen print mode.</summary>
public class ConfiguracionTPVTests
{
    /// <summary>
    /// Option PedirComensalesAlAbrir is read from the sixth character: '1' in "00000100" turns it
    /// on, while '0' in "11111011" turns it off. A one-character string leaves RepetirFacturaCobro
    /// off, and an unknown option name is always off.
    /// </summary>
    [Theory]
    [InlineData("00000100", "PedirComensalesAlAbrir", true)]
    [InlineData("11111011", "PedirComensalesAlAbrir", false)]
    [InlineData("1", "RepetirFacturaCobro", false)]
    [InlineData("11111111", "OpcionQueNoExiste", false)]
    public void EstaActivo_lee_el_indicador_en_la_posicion_de_la_opcion(string opciones, string opcion, bool activo) =>
        Assert.Equal(activo, new ConfiguracionTPV { EmpOpciones = opciones }.EstaActivo(opcion));

    /// <summary>
    /// "2000" gives mode 2, while an empty string, or a first character that is not a digit, gives
    /// 0.
    /// </summary>
    [Theory]
    [InlineData("2000", 2)]
    [InlineData("", 0)]
    [InlineData("X1", 0)]
    public void El_modo_de_impresion_de_cocina_es_el_primer_digito(string cadena, int modo) =>
        Assert.Equal(modo, new ConfiguracionTPV { EmpImpresionCocina = cadena }.ObtenerModoImpresionCocina());
}
