/*
 * Wraps the table, billing, printing and QR endpoints of a remote HTTP API, turning each call into
 * an OperacionResultado instead of letting exceptions escape to the caller. Every method sends one
 * request through the shared injected HttpClient, checks the status code, and on success reads the
 * body either as JSON or as plain text. Failures fall into three tiers: a non-success status with
 * a fixed message or the server's own text, a HttpRequestException mapped to a common connection
 * message, and any other exception whose message is appended to an operation-specific prefix. The
 * class keeps no state besides the client, so its methods can be called in any order and do not
 * depend on one another. The two QRVF readers step outside the result pattern and return null on
 * every kind of failure.
 */
using System.Net.Http.Json;
using Maitre7Shared.Models.DTOs;
using System.Web;
using Maitre7.Shared.Models.DTOs;

namespace PrivoLor.Services
{
    /// <summary>
    /// Many methods identify the target terminal through a LocalyTpvDTO, whose nrLocal and nrTpv
    /// become path segments. Others take a bare shop number, nrTienda, in the path or the query
    /// string instead.
    /// </summary>
    public class MesaServicio : IMesaServicio
    {
        /// <summary>
        /// Every request path is relative, so it resolves only if the injected client has a
        /// BaseAddress. The client is shared by all methods and never disposed here, so its
        /// lifetime belongs to whoever supplied it.
        /// </summary>
        private readonly HttpClient _httpClient;

        /// <summary>
        /// No headers, timeout or base address are set in this constructor; all of that must
        /// already be configured on the client passed in.
        /// </summary>
        public MesaServicio(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        /// <summary>
        /// Fetches the tables for one shop and terminal. With soloSalones set to true, local 1 and
        /// terminal 2, the path becomes "api/mesa/1/2/true".
        /// </summary>
        public async Task<OperacionResultado<List<MesaDTO>>> ObtenerMesasAsync(LocalyTpvDTO localyTpv, bool soloSalones)
        {
            try
            {
                // bool.ToString() yields "True" or "False", and ToLower turns that into "true" or
                // "false". A null localyTpv throws NullReferenceException here, which the general
                // catch turns into a failure.
                var response = await _httpClient.GetAsync($"api/mesa/{localyTpv.nrLocal}/{localyTpv.nrTpv}/{soloSalones.ToString().ToLower()}");

                if (response.IsSuccessStatusCode)
                {
                    var mesas = await response.Content.ReadFromJsonAsync<List<MesaDTO>>();
                    // A JSON null body deserialises to null, and it is replaced by an empty list,
                    // so a successful result never carries a null collection.
                    return OperacionResultado<List<MesaDTO>>.Ok(mesas ?? []);
                }

                // Any non-success status, 404 included, ends here with a fixed message, and the
                // response body is never read.
                return OperacionResultado<List<MesaDTO>>.Fail("No se pudieron obtener las mesas.");
            }
            catch (HttpRequestException)
            {
                // HttpRequestException covers transport failures such as refused connections or
                // name resolution errors. A client timeout surfaces as TaskCanceledException and
                // reaches the general catch below instead.
                return OperacionResultado<List<MesaDTO>>.Fail("No se pudo conectar con el servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado<List<MesaDTO>>.Fail($"Error al obtener las mesas: {ex.Message}");
            }
        }
        /// <summary>
        /// Asks the server to print the table's invoice. The default tipoLinea "F" is used when the
        /// caller omits it, whereas ImprimirProformaAsync requires the value explicitly.
        /// </summary>
        public async Task<OperacionResultado> ImprimirFacturaAsync(int nrMesa, LocalyTpvDTO localyTpv,
                                                           int camarero, int impresoraFactura, string tipoLinea = "F")
        {
            try
            {
                // Packs four values into a single colon-separated path segment. Table 12, terminal
                // 3, waiter 7 and printer 2 give "12:3:7:2", so the terminal number travels twice:
                // once as its own segment and once inside this filter.
                var lineasFiltro = $"{nrMesa}:{localyTpv.nrTpv}:{camarero}:{impresoraFactura}";
                var response = await _httpClient.GetAsync($"api/mesa/imprimir-factura/{localyTpv.nrLocal}/{localyTpv.nrTpv}/{lineasFiltro}/{tipoLinea}");

                // Only the status code decides the result. A success body is ignored, and an error
                // body is not read, so no server-side detail reaches the caller.
                return response.IsSuccessStatusCode
                    ? OperacionResultado.Ok()
                    : OperacionResultado.Fail("Error al imprimir la factura.");
            }
            catch (HttpRequestException)
            {
                return OperacionResultado.Fail("No se pudo conectar con el servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado.Fail($"Error al imprimir la factura: {ex.Message}");
            }
        }

        /// <summary>
        /// Uses the same request shape as ImprimirFacturaAsync but hits the proforma route. The
        /// success check, error mapping and filter format are identical.
        /// </summary>
        public async Task<OperacionResultado> ImprimirProformaAsync(int nrMesa, LocalyTpvDTO localyTpv,
                                                                    int camarero, int impresoraFactura, string tipoLinea)
        {
            try
            {
                // Uses the same field order as the invoice filter. Table 4, terminal 1, waiter 9
                // and printer 3 give "4:1:9:3".
                var lineasFiltro = $"{nrMesa}:{localyTpv.nrTpv}:{camarero}:{impresoraFactura}";
                var response = await _httpClient.GetAsync($"api/mesa/imprimir-proforma/{localyTpv.nrLocal}/{localyTpv.nrTpv}/{lineasFiltro}/{tipoLinea}");

                return response.IsSuccessStatusCode
                    ? OperacionResultado.Ok()
                    : OperacionResultado.Fail("Error al imprimir la proforma.");
            }
            catch (HttpRequestException)
            {
                return OperacionResultado.Fail("No se pudo conectar con el servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado.Fail($"Error al imprimir la proforma: {ex.Message}");
            }
        }

        /// <summary>
        /// Looks up a printed-invoice value keyed by table and shop number, not by a LocalyTpvDTO.
        /// </summary>
        public async Task<OperacionResultado<int>> ObtenerImpresoFacturaAsync(int nrMesa, int nrTienda)
        {
            try
            {
                var response = await _httpClient.GetAsync($"api/mesa/impreso-factura/{nrMesa}/{nrTienda}");

                if (response.IsSuccessStatusCode)
                {
                    // Reading the body as int? lets a JSON null succeed with 0, so a caller cannot
                    // tell a stored 0 from an absent value.
                    var impreso = await response.Content.ReadFromJsonAsync<int?>();
                    return OperacionResultado<int>.Ok(impreso ?? 0);
                }

                return OperacionResultado<int>.Fail("No se pudo obtener el estado de impresión de la factura.");
            }
            catch (HttpRequestException)
            {
                return OperacionResultado<int>.Fail("No se pudo conectar con el servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado<int>.Fail($"Error al consultar el impreso de la factura: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the table's invoice number, keyed the same way as ObtenerImpresoFacturaAsync.
        /// </summary>
        public async Task<OperacionResultado<int>> ObtenerNumeroFacturaAsync(int nrMesa, int nrTienda)
        {
            try
            {
                var response = await _httpClient.GetAsync($"api/mesa/obtener-numero-factura/{nrMesa}/{nrTienda}");

                if (response.IsSuccessStatusCode)
                {
                    var numero = await response.Content.ReadFromJsonAsync<int?>();
                    // A JSON null body collapses to 0, which is indistinguishable from a real
                    // invoice number of 0.
                    return OperacionResultado<int>.Ok(numero ?? 0);
                }

                return OperacionResultado<int>.Fail("No se pudo obtener el número de factura.");
            }
            catch (HttpRequestException)
            {
                return OperacionResultado<int>.Fail("No se pudo conectar con el servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado<int>.Fail($"Error al obtener el número de factura: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the table total as a double. Unlike the other numeric lookups, nrTienda is sent
        /// as a query parameter rather than a path segment.
        /// </summary>
        public async Task<OperacionResultado<double>> ObtenerImporteMesaAsync(int nrMesa, int nrTienda)
        {
            try
            {
                var response = await _httpClient.GetAsync($"api/mesa/obtener-importe-mesa/{nrMesa}?nrTienda={nrTienda}");

                if (response.IsSuccessStatusCode)
                {
                    var importe = await response.Content.ReadFromJsonAsync<double?>();
                    // A null body becomes 0.0, so a missing amount and a zero amount look the same
                    // to the caller.
                    return OperacionResultado<double>.Ok(importe ?? 0.0);
                }

                return OperacionResultado<double>.Fail("No se pudo obtener el importe de la mesa.");
            }
            catch (HttpRequestException)
            {
                return OperacionResultado<double>.Fail("No se pudo conectar con el servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado<double>.Fail($"Error al obtener el importe: {ex.Message}");
            }
        }

        /// <summary>
        /// Posts the whole FacturaDTO as JSON to settle a bill.
        /// </summary>
        public async Task<OperacionResultado> CobrarFacturaAsync(FacturaDTO factura)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("api/mesa/cobrar-factura", factura);

                if (response.IsSuccessStatusCode)
                    return OperacionResultado.Ok();

                // On failure the server's response text is passed through verbatim as the error
                // message. Only an empty or whitespace-only body falls back to the fixed message.
                var mensaje = await response.Content.ReadAsStringAsync();
                return OperacionResultado.Fail(string.IsNullOrWhiteSpace(mensaje)
                    ? "No se pudo cobrar la factura."
                    : mensaje);
            }
            catch (HttpRequestException)
            {
                return OperacionResultado.Fail("No se pudo conectar con el servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado.Fail($"Error al cobrar la factura: {ex.Message}");
            }
        }

        /// <summary>
        /// Follows the same flow as CobrarFacturaAsync but posts to the split-bill route. The DTO
        /// type is the same, so the route alone tells the server that a split payment is meant.
        /// </summary>
        public async Task<OperacionResultado> CobrarFacturaDivisionAsync(FacturaDTO factura)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("api/mesa/cobrar-factura-division", factura);

                if (response.IsSuccessStatusCode)
                    return OperacionResultado.Ok();

                // Reads the error text the same way as in CobrarFacturaAsync: any non-blank server
                // text wins over the fixed message.
                var mensaje = await response.Content.ReadAsStringAsync();
                return OperacionResultado.Fail(string.IsNullOrWhiteSpace(mensaje)
                    ? "No se pudo cobrar la factura con división."
                    : mensaje);
            }
            catch (HttpRequestException)
            {
                return OperacionResultado.Fail("No se pudo conectar con el servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado.Fail($"Error al cobrar la factura con división: {ex.Message}");
            }
        }

        /// <summary>
        /// Posts a CambioMesaDTO. Success depends only on the status code, and unlike the billing
        /// calls the error body is never read.
        /// </summary>
        public async Task<OperacionResultado> CambioMesasAsync(CambioMesaDTO cambioMesa)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("api/mesa/cambio-mesas", cambioMesa);
                return response.IsSuccessStatusCode
                    ? OperacionResultado.Ok()
                    : OperacionResultado.Fail("Error al realizar el cambio de mesas.");
            }
            catch (HttpRequestException)
            {
                return OperacionResultado.Fail("No se pudo conectar con el servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado.Fail($"Error al realizar el cambio de mesas: {ex.Message}");
            }
        }

        /// <summary>
        /// There is no separate HttpRequestException handler here. A connection failure therefore
        /// produces "Error al cambiar el producto de mesa: " followed by the exception text, rather
        /// than the shared connection message.
        /// </summary>
        public async Task<OperacionResultado> CambioMesaConProductosAsync(CambioMesaConProductosDTO cambio)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("api/mesa/cambiar-mesa-con-productos", cambio);
                return response.IsSuccessStatusCode
                    ? OperacionResultado.Ok()
                    : OperacionResultado.Fail("Error al cambiar el producto de mesa.");
            }
            catch (Exception ex)
            {
                return OperacionResultado.Fail($"Error al cambiar el producto de mesa: {ex.Message}");
            }
        }

        /// <summary>
        /// Asks whether the table is occupied on the given shop and terminal; the table number
        /// comes first in the path.
        /// </summary>
        public async Task<OperacionResultado<bool>> EsMesaOcupadaAsync(int nrMesa, LocalyTpvDTO localyTpv)
        {
            try
            {
                var response = await _httpClient.GetAsync($"api/mesa/es-ocupada/{nrMesa}/{localyTpv.nrLocal}/{localyTpv.nrTpv}");

                if (response.IsSuccessStatusCode)
                {
                    // The body is deserialised straight to a non-nullable bool. A body of null, or
                    // anything other than true or false, throws JsonException, and the general
                    // catch reports it as a failure rather than as "not occupied".
                    var ocupada = await response.Content.ReadFromJsonAsync<bool>();
                    return OperacionResultado<bool>.Ok(ocupada);
                }

                return OperacionResultado<bool>.Fail("No se pudo comprobar si la mesa está ocupada.");
            }
            catch (HttpRequestException)
            {
                return OperacionResultado<bool>.Fail("No se pudo conectar con el servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado<bool>.Fail($"Error al comprobar la mesa: {ex.Message}");
            }
        }

        /// <summary>
        /// Sent as a GET with table, shop and terminal in the path. Only the status code decides
        /// the result, and no body is read.
        /// </summary>
        public async Task<OperacionResultado> OcuparMesaAsync(int nrMesa, LocalyTpvDTO localyTpv)
        {
            try
            {
                var response = await _httpClient.GetAsync($"api/mesa/ocupar/{nrMesa}/{localyTpv.nrLocal}/{localyTpv.nrTpv}");

                return response.IsSuccessStatusCode
                    ? OperacionResultado.Ok()
                    : OperacionResultado.Fail("Error al ocupar la mesa.");
            }
            catch (HttpRequestException)
            {
                return OperacionResultado.Fail("No se pudo conectar con el servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado.Fail($"Error al ocupar la mesa: {ex.Message}");
            }
        }

        /// <summary>
        /// Posts the occupation-with-reservation request and returns the server's result object on
        /// success.
        /// </summary>
        public async Task<OperacionResultado<OcuparMesaConReservaResultadoDTO>> OcuparMesaConReservaAsync(OcuparMesaConReservaDTO dto)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("api/mesa/ocupar-con-reserva", dto);

                if (response.IsSuccessStatusCode)
                {
                    var resultado = await response.Content.ReadFromJsonAsync<OcuparMesaConReservaResultadoDTO>();
                    // The null-forgiving operator only silences the compiler. A JSON null body
                    // still yields a successful result carrying null, so callers must check the
                    // value.
                    return OperacionResultado<OcuparMesaConReservaResultadoDTO>.Ok(resultado!);
                }

                var mensaje = await response.Content.ReadAsStringAsync();
                return OperacionResultado<OcuparMesaConReservaResultadoDTO>.Fail(
                    string.IsNullOrWhiteSpace(mensaje) ? "Error al ocupar la mesa con reserva." : mensaje);
            }
            catch (Exception ex)
            {
                // A single general catch handles every exception here. Connection errors therefore
                // carry this method's prefix instead of the shared connection message.
                return OperacionResultado<OcuparMesaConReservaResultadoDTO>.Fail($"Error al ocupar la mesa con reserva: {ex.Message}");
            }
        }

        /// <summary>
        /// Mirrors OcuparMesaAsync on the desocupar route, with the same path layout and the same
        /// status-only success check.
        /// </summary>
        public async Task<OperacionResultado> DesocuparMesaAsync(int nrMesa, LocalyTpvDTO localyTpv)
        {
            try
            {
                var response = await _httpClient.GetAsync($"api/mesa/desocupar/{nrMesa}/{localyTpv.nrLocal}/{localyTpv.nrTpv}");

                return response.IsSuccessStatusCode
                    ? OperacionResultado.Ok()
                    : OperacionResultado.Fail("Error al desocupar la mesa.");
            }
            catch (HttpRequestException)
            {
                return OperacionResultado.Fail("No se pudo conectar con el servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado.Fail($"Error al desocupar la mesa: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the terminal number linked to the table's occupation.
        /// </summary>
        public async Task<OperacionResultado<int>> ObtenerTerminalOcupacionAsync(int nrMesa, LocalyTpvDTO localyTpv)
        {
            try
            {
                var response = await _httpClient.GetAsync($"api/mesa/terminal-ocupacion/{nrMesa}/{localyTpv.nrLocal}/{localyTpv.nrTpv}");

                if (response.IsSuccessStatusCode)
                {
                    var terminal = await response.Content.ReadFromJsonAsync<int?>();
                    // A null body becomes 0, so 0 stands for both "no terminal reported" and a
                    // literal 0.
                    return OperacionResultado<int>.Ok(terminal ?? 0);
                }

                return OperacionResultado<int>.Fail("No se pudo obtener la terminal de la mesa.");
            }
            catch (HttpRequestException)
            {
                return OperacionResultado<int>.Fail("No se pudo conectar con el servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado<int>.Fail($"Error al obtener la terminal de la mesa: {ex.Message}");
            }
        }

        /// <summary>
        /// Posts to the api/mensajes-cocina controller rather than api/mesa. Non-blank server error
        /// text is passed through, as in the billing calls.
        /// </summary>
        public async Task<OperacionResultado> EnviarMensajeACocinaAsync(MensajeCocinaDTO dto)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("api/mensajes-cocina/hepta/insertar", dto);

                if (response.IsSuccessStatusCode)
                    return OperacionResultado.Ok();

                var mensaje = await response.Content.ReadAsStringAsync();
                return OperacionResultado.Fail(string.IsNullOrWhiteSpace(mensaje)
                    ? "No se pudo enviar el mensaje a cocina."
                    : mensaje);
            }
            catch (HttpRequestException)
            {
                return OperacionResultado.Fail("No se pudo conectar con el servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado.Fail($"Error al enviar el mensaje: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the table's client number typed as double, so a caller comparing it with an
        /// integer id needs a conversion.
        /// </summary>
        public async Task<OperacionResultado<double>> ObtenerClienteMesaAsync(int nrMesa, int nrTienda)
        {
            try
            {
                var response = await _httpClient.GetAsync($"api/mesa/{nrMesa}/{nrTienda}/obtener-cliente-mesa");

                if (response.IsSuccessStatusCode)
                {
                    var nrCliente = await response.Content.ReadFromJsonAsync<double?>();
                    // A null body yields 0, which the caller cannot tell apart from a client
                    // numbered 0.
                    return OperacionResultado<double>.Ok(nrCliente ?? 0);
                }

                return OperacionResultado<double>.Fail("No se pudo obtener el cliente de la mesa.");
            }
            catch (HttpRequestException)
            {
                return OperacionResultado<double>.Fail("No se pudo conectar con el servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado<double>.Fail($"Error al obtener el cliente de la mesa: {ex.Message}");
            }
        }

        /// <summary>
        /// Renames a table through a GET request in which the new label travels as a path segment.
        /// </summary>
        public async Task<OperacionResultado> ActualizarEtiquetaMesaAsync(LocalyTpvDTO localyTpv, double nrMesa, string nuevaEtiqueta)
        {
            try
            {
                // EscapeDataString keeps the label inside one segment: "Terraza 5" becomes
                // "Terraza%205" and a slash becomes "%2F". A null label throws
                // ArgumentNullException, which lands in the general catch. The double nrMesa is
                // formatted with the current culture, so 12 gives "12", but 5.5 under a Spanish
                // culture renders as "5,5".
                var response = await _httpClient.GetAsync(
                    $"api/mesa/{localyTpv.nrLocal}/{localyTpv.nrTpv}/Actualizar-Etiqueta-Mesa/{nrMesa}/{Uri.EscapeDataString(nuevaEtiqueta)}");

                if (response.IsSuccessStatusCode)
                    return OperacionResultado.Ok();

                var mensaje = await response.Content.ReadAsStringAsync();
                return OperacionResultado.Fail(string.IsNullOrWhiteSpace(mensaje)
                    ? "No se pudo actualizar el nombre de la mesa."
                    : mensaje);
            }
            catch (HttpRequestException)
            {
                return OperacionResultado.Fail("No se pudo conectar con el servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado.Fail($"Error al actualizar la etiqueta de la mesa: {ex.Message}");
            }
        }

        /// <summary>
        /// Posts the invoice and returns the server's rendered invoice text without parsing it; the
        /// failure messages describe it as content for Bluetooth printing.
        /// </summary>
        public async Task<OperacionResultado<string>> ObtenerFacturaBTAsync(FacturaDTO factura)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("api/mesa/factura-bt", factura);

                if (response.IsSuccessStatusCode)
                {
                    // The body is read as a raw string rather than JSON. If the server sends a
                    // JSON-encoded string, its quotes and escapes stay in the returned text.
                    var contenidoFactura = await response.Content.ReadAsStringAsync();
                    return OperacionResultado<string>.Ok(contenidoFactura);
                }

                var mensaje = await response.Content.ReadAsStringAsync();
                return OperacionResultado<string>.Fail(string.IsNullOrWhiteSpace(mensaje)
                    ? "No se pudo obtener la factura para impresión Bluetooth."
                    : mensaje);
            }
            catch (HttpRequestException)
            {
                return OperacionResultado<string>.Fail("No se pudo conectar con el servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado<string>.Fail($"Error al obtener la factura Bluetooth: {ex.Message}");
            }
        }

        /// <summary>
        /// Posts the same FacturaDTO to flag the table's invoice as printed. Nothing here orders
        /// this call relative to ObtenerFacturaBTAsync, so the caller decides the sequence.
        /// </summary>
        public async Task<OperacionResultado> MarcarMesaComoImpresaAsync(FacturaDTO factura)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("api/mesa/marcar-impresa", factura);

                if (response.IsSuccessStatusCode)
                    return OperacionResultado.Ok();

                var mensaje = await response.Content.ReadAsStringAsync();
                return OperacionResultado.Fail(string.IsNullOrWhiteSpace(mensaje)
                    ? "No se pudo marcar la factura como impresa."
                    : mensaje);
            }
            catch (HttpRequestException)
            {
                return OperacionResultado.Fail("No se pudo conectar con el servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado.Fail($"Error al marcar la factura como impresa: {ex.Message}");
            }
        }

        /// <summary>
        /// Requests a QR payload for the table and returns the body text unchanged. A failure uses
        /// a fixed message, and the error body is not read.
        /// </summary>
        public async Task<OperacionResultado<string>> GenerarCodigoQRMesaAsync(int nrMesa, LocalyTpvDTO localyTpv)
        {
            try
            {
                var response = await _httpClient.GetAsync(
                    $"api/mesa/generar-codigo-qr-mesa/{nrMesa}/{localyTpv.nrLocal}/{localyTpv.nrTpv}");

                if (response.IsSuccessStatusCode)
                {
                    var qr = await response.Content.ReadAsStringAsync();
                    return OperacionResultado<string>.Ok(qr);
                }

                return OperacionResultado<string>.Fail("No se pudo generar el código QR de la mesa.");
            }
            catch (HttpRequestException)
            {
                return OperacionResultado<string>.Fail("No se pudo conectar con el servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado<string>.Fail($"Error al generar el código QR: {ex.Message}");
            }
        }

        /// <summary>
        /// Cancels the table's QR code. Non-blank server error text is surfaced, as in the billing
        /// calls.
        /// </summary>
        public async Task<OperacionResultado> CancelarQRAsync(int nrMesa, LocalyTpvDTO localyTpv)
        {
            try
            {
                var response = await _httpClient.GetAsync(
                    $"api/mesa/cancelar-qr/{nrMesa}/{localyTpv.nrLocal}/{localyTpv.nrTpv}");

                if (response.IsSuccessStatusCode)
                    return OperacionResultado.Ok();

                var mensaje = await response.Content.ReadAsStringAsync();
                return OperacionResultado.Fail(string.IsNullOrWhiteSpace(mensaje)
                    ? "No se pudo cancelar el código QR."
                    : mensaje);
            }
            catch (HttpRequestException)
            {
                return OperacionResultado.Fail("No se pudo conectar con el servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado.Fail($"Error al cancelar el código QR: {ex.Message}");
            }
        }

        /// <summary>
        /// Posts a PedidoDTO as a custom line on the table's bill. Non-blank server error text
        /// replaces the fixed message.
        /// </summary>
        public async Task<OperacionResultado> InsertarLineaACuentaAsync(PedidoDTO lineaCuenta)
        {
            try
            {
                // The whole line is sent: table, shop, product code, amount and tip.
                var response = await _httpClient.PostAsJsonAsync("api/mesa/insertar-linea-a-cuenta", lineaCuenta);

                if (response.IsSuccessStatusCode)
                    return OperacionResultado.Ok();

                var mensaje = await response.Content.ReadAsStringAsync();
                return OperacionResultado.Fail(string.IsNullOrWhiteSpace(mensaje)
                    ? "No se pudo insertar la línea personalizada en la cuenta."
                    : mensaje);
            }
            catch (HttpRequestException)
            {
                return OperacionResultado.Fail("No se pudo conectar con el servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado.Fail($"Error al insertar la línea en la cuenta: {ex.Message}");
            }
        }

        /// <summary>
        /// Posts to the api/pedido controller rather than api/mesa, sending the OperacionDojoDTO
        /// unchanged. Failure text is handled as in the other POST calls.
        /// </summary>
        public async Task<OperacionResultado> RegistrarOperacionDojoAsync(OperacionDojoDTO operacion)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("api/pedido/operacion-dojo", operacion);

                if (response.IsSuccessStatusCode)
                    return OperacionResultado.Ok();

                var mensaje = await response.Content.ReadAsStringAsync();
                return OperacionResultado.Fail(string.IsNullOrWhiteSpace(mensaje)
                    ? "No se pudo registrar la operación Dojo."
                    : mensaje);
            }
            catch (HttpRequestException)
            {
                return OperacionResultado.Fail("No se pudo conectar con el servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado.Fail($"Error al registrar la operación Dojo: {ex.Message}");
            }
        }

        /// <summary>
        /// Fetches a single table's details for one shop and terminal.
        /// </summary>
        public async Task<OperacionResultado<MesaDTO>> ObtenerInfoMesaAsync(int nrMesa, LocalyTpvDTO localyTpv)
        {
            try
            {
                var response = await _httpClient.GetAsync(
                    $"api/mesa/{nrMesa}/{localyTpv.nrLocal}/{localyTpv.nrTpv}/obtener-info-mesa");

                if (response.IsSuccessStatusCode)
                {
                    var mesa = await response.Content.ReadFromJsonAsync<MesaDTO>();
                    // As in OcuparMesaConReservaAsync, a JSON null body gives a successful result
                    // carrying a null MesaDTO, despite the operator.
                    return OperacionResultado<MesaDTO>.Ok(mesa!);
                }

                return OperacionResultado<MesaDTO>.Fail("No se pudo obtener la información de la mesa.");
            }
            catch (HttpRequestException)
            {
                return OperacionResultado<MesaDTO>.Fail("No se pudo conectar con el servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado<MesaDTO>.Fail($"Error al obtener la información de la mesa: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the QRVF state, or null. Null covers a non-success status, a body that is not an
        /// integer, and any exception, so callers cannot tell these cases apart.
        /// </summary>
        public async Task<int?> ObtenerEstadoQRVFAsync(int nrMesa, int nrTienda)
        {
            try
            {
                var response = await _httpClient.GetAsync(
                    $"api/mesa/estado-qrvf?nrMesa={nrMesa}&nrTienda={nrTienda}");

                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                var body = await response.Content.ReadAsStringAsync();

                // The body is parsed as plain text with default integer rules. "2" and " 2 " both
                // give 2, while a quoted "\"2\"" or "2.0" gives null.
                if (int.TryParse(body, out var estado))
                {
                    return estado;
                }

                return null;
            }
            catch
            {
                // This bare catch swallows every exception, cancellation included, and reports it
                // as null.
                return null;
            }
        }

        /// <summary>
        /// Returns the QRVF body text, or null on a non-success status or any exception. An empty
        /// body returns an empty string, not null.
        /// </summary>
        public async Task<string?> ObtenerQrVFAsync(int nrMesa, int nrTienda)
        {
            try
            {
                var response = await _httpClient.GetAsync(
                    $"api/mesa/qrvf?nrMesa={nrMesa}&nrTienda={nrTienda}");

                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                return await response.Content.ReadAsStringAsync();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Prepares a split-bill QR and returns the identifier sent by the server.
        /// </summary>
        public async Task<OperacionResultado<int>> PrepararQrDivisionAsync(FacturaDTO factura)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("api/mesa/preparar-qrdivision", factura);

                if (!response.IsSuccessStatusCode)
                {
                    // The error body is read only on failure. Non-blank text from the server
                    // replaces the fixed message.
                    var mensaje = await response.Content.ReadAsStringAsync();
                    return OperacionResultado<int>.Fail(
                        string.IsNullOrWhiteSpace(mensaje)
                            ? "No se pudo preparar el QR de división."
                            : mensaje);
                }

                // The body is read as a non-nullable int, so a null or non-numeric body throws and
                // is reported by the catch. An identifier of 0 is still returned as success.
                var identificador = await response.Content.ReadFromJsonAsync<int>();
                return OperacionResultado<int>.Ok(identificador);
            }
            catch (Exception ex)
            {
                return OperacionResultado<int>.Fail($"Error al preparar el QR de división: {ex.Message}");
            }
        }
    }
}
