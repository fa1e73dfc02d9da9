/*
 * Wraps a server HTTP API for terminal startup: connectivity and version checks, device session
 * registration and validation, and download of the catalogue data a terminal needs. Almost every
 * method posts a LocalyTpvDTO (or sends a bare GET), treats a non-2xx status as failure using the
 * raw response body as the message, and otherwise deserializes an OperacionResultado envelope sent
 * by the server. Every method wraps its work in try/catch and reports exceptions as a failed
 * result, so callers read Success rather than catching. The only shared state is the injected
 * HttpClient, whose BaseAddress resolves every relative route. CargarDatosIniciales issues twelve
 * of these requests concurrently and folds their outcomes into one nested tuple result.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using Maitre7.Shared.Models.DTOs;
using Maitre7Shared.Models.Tablas;
using Maitre7Shared.Models.DTOs;
using System.Net.Http.Json;
using System.Text.Json;

namespace PrivoLor.Services
{
    /// <summary>
    /// Implements IInicioService. Each public method returns a Task that faults only if
    /// constructing the failure result itself throws, because the request, status check and
    /// deserialization all run inside a try block.
    /// </summary>
    public class InicioService : IInicioService
    {
        /// <summary>
        /// Every route here is relative, such as "api/Inicio/ping", so it resolves against this
        /// client's BaseAddress. Without a BaseAddress the calls throw InvalidOperationException,
        /// and the catch blocks turn that into a failed result (or false in ProbarConexion).
        /// </summary>
        private readonly HttpClient _httpClient;

        /// <summary>
        /// The client comes from the caller and is stored as is. Nothing in this class disposes it,
        /// so its lifetime belongs to whoever created it.
        /// </summary>
        public InicioService(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        /// <summary>
        /// Reports reachability as a plain bool. Any 2xx status gives true and the body is ignored.
        /// A non-2xx status and any exception (DNS failure, refused connection, timeout) all give
        /// false, so callers cannot tell an unreachable server from one that answers with an error.
        /// </summary>
        public async Task<bool> ProbarConexion()
        {
            try
            {
                var response = await _httpClient.GetAsync("api/Inicio/ping");
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fetches the server's version as plain text and rejects servers older than the fixed
        /// minimum 1.0.29. Network errors, non-2xx status, blank bodies and unparseable text all
        /// end as Fail with a descriptive message. Ok carries no value.
        /// </summary>
        public async Task<OperacionResultado> VerificarCompatibilidadDeVersion()
        {
            try
            {
                var response = await _httpClient.GetAsync("api/version");
                if (!response.IsSuccessStatusCode)
                {
                    return OperacionResultado.Fail("No se pudo obtener la versión de la API.");
                }

                // The body is read as raw text, not JSON, so it must be bare dotted digits such as
                // 1.0.30. A quoted JSON string cannot be parsed by Version and lands in the catch
                // below.
                var versionApiString = await response.Content.ReadAsStringAsync();
                if (string.IsNullOrWhiteSpace(versionApiString))
                {
                    return OperacionResultado.Fail("La versión de la API es inválida.");
                }

                // Trim strips surrounding whitespace and newlines before parsing. Version needs
                // two to four numeric components: "1" throws ArgumentException and "1.x" throws
                // FormatException. Both reach the general catch and surface through ex.Message.
                var versionApi = new Version(versionApiString.Trim());
                var versionMinimaCliente = new Version("1.0.29");

                // Version compares component by component numerically, not as text. So 1.0.3 <
                // 1.0.29 (3 < 29) and fails, while 1.0.30 and 1.1 pass. A two-part "1.0" has an
                // undefined build component, which sorts below 29, so 1.0 < 1.0.29 and fails too.
                if (versionApi < versionMinimaCliente)
                {
                    // The message shows the untrimmed server string next to the required minimum,
                    // so stray whitespace from the server stays visible in it.
                    return OperacionResultado.Fail($"La versión de la API ({versionApiString}) es inferior a la requerida ({versionMinimaCliente}). Debe actualizar la versión de Maitre 7 API en el servidor.");
                }

                return OperacionResultado.Ok();
            }
            catch (Exception ex)
            {
                // This catch covers transport errors and also the parse exceptions from the
                // Version constructor above.
                return OperacionResultado.Fail($"Error al verificar la versión de la API: {ex.Message}");
            }
        }

        /// <summary>
        /// Registers the device session by posting localytpv. Only the status code matters: any 2xx
        /// gives Ok and its body is never read.
        /// </summary>
        public async Task<OperacionResultado> RegistrarSesionDispositivoAsync(LocalyTpvDTO localytpv)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("api/Inicio/RegistrarSesionDispositivo", localytpv);
                if (!response.IsSuccessStatusCode)
                {
                    // On failure the raw body text becomes the message unchanged. It may be empty,
                    // plain text, or a whole JSON or HTML error document, depending on what the
                    // server sent.
                    var error = await response.Content.ReadAsStringAsync();
                    return OperacionResultado.Fail(error);
                }
                return OperacionResultado.Ok();
            }
            catch (Exception ex)
            {
                return OperacionResultado.Fail($"Error al registrar sesión: {ex.Message}");
            }
        }

        /// <summary>
        /// Unlike RegistrarSesionDispositivoAsync, a 2xx response is not success by itself. The
        /// server's own OperacionResultado is deserialized and returned, so a validation rejection
        /// sent with 2xx arrives as that envelope's Success = false.
        /// </summary>
        public async Task<OperacionResultado> ValidarIdentificadorDispositivoAsync(LocalyTpvDTO localytpv)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync(
                    "api/Inicio/ValidarIdentificadorDispositivo",
                    localytpv);

                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync();
                    return OperacionResultado.Fail(error);
                }

                // ReadFromJsonAsync uses System.Text.Json with web defaults, which include
                // case-insensitive property names. It returns null only when the body is the JSON
                // literal null, which triggers the fallback. An empty or malformed body throws
                // JsonException, which the catch reports instead.
                return await response.Content
                                     .ReadFromJsonAsync<OperacionResultado>()
                       ?? OperacionResultado.Fail("Respuesta vacía del servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado.Fail($"Error al validar el identificador: {ex.Message}");
            }
        }

        /// <summary>
        /// Loads the waiters for the local and terminal in localytpv. The list loaders below follow
        /// the same three-way pattern: non-2xx becomes Fail with the body text, a null envelope
        /// becomes "Respuesta vacía del servidor.", and any exception becomes Fail with its
        /// message. CargarDatosIniciales calls this one.
        /// </summary>
        public async Task<OperacionResultado<IEnumerable<CamareroDTO>>> ObtenerCamarerosAsync(LocalyTpvDTO localytpv)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("api/Inicio/camareros", localytpv);

                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync();
                    return OperacionResultado<IEnumerable<CamareroDTO>>.Fail(error);
                }

                // The deserialized envelope is returned unchanged, including a server-side Success
                // = false with its MensajeError. Callers must check Success rather than only
                // testing Valor for null.
                return await response.Content.ReadFromJsonAsync<OperacionResultado<IEnumerable<CamareroDTO>>>()
                       ?? OperacionResultado<IEnumerable<CamareroDTO>>.Fail("Respuesta vacía del servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado<IEnumerable<CamareroDTO>>.Fail($"Error de conexión: {ex.Message}");
            }
        }

        /// <summary>
        /// Loads the groups for the given local and terminal, with the same status, null-envelope
        /// and exception handling as ObtenerCamarerosAsync. CargarDatosIniciales calls it.
        /// </summary>
        public async Task<OperacionResultado<IEnumerable<GrupoDTO>>> ObtenerGruposAsync(LocalyTpvDTO localytpv)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("api/Inicio/ObtenerGrupos", localytpv);

                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync();
                    return OperacionResultado<IEnumerable<GrupoDTO>>.Fail(error);
                }

                return await response.Content
                                     .ReadFromJsonAsync<OperacionResultado<IEnumerable<GrupoDTO>>>()
                       ?? OperacionResultado<IEnumerable<GrupoDTO>>.Fail("Respuesta vacía del servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado<IEnumerable<GrupoDTO>>.Fail($"Error al obtener grupos: {ex.Message}");
            }
        }

        /// <summary>
        /// Loads the products for localytpv through the shared request pattern. Its result becomes
        /// the Productos element of CargarDatosIniciales.
        /// </summary>
        public async Task<OperacionResultado<IEnumerable<ProductoDTO>>> ObtenerProductosAsync(LocalyTpvDTO localytpv)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("api/Inicio/ObtenerProductos", localytpv);

                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync();
                    return OperacionResultado<IEnumerable<ProductoDTO>>.Fail(error);
                }

                return await response.Content
                                     .ReadFromJsonAsync<OperacionResultado<IEnumerable<ProductoDTO>>>()
                       ?? OperacionResultado<IEnumerable<ProductoDTO>>.Fail("Respuesta vacía del servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado<IEnumerable<ProductoDTO>>.Fail($"Error al obtener productos: {ex.Message}");
            }
        }

        /// <summary>
        /// Loads the customers for localytpv. It differs from the other list loaders only in route,
        /// element type and the text of the exception message.
        /// </summary>
        public async Task<OperacionResultado<IEnumerable<ClienteDTO>>> ObtenerClientesAsync(LocalyTpvDTO localytpv)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("api/Inicio/ObtenerClientes", localytpv);

                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync();
                    return OperacionResultado<IEnumerable<ClienteDTO>>.Fail(error);
                }

                return await response.Content
                                     .ReadFromJsonAsync<OperacionResultado<IEnumerable<ClienteDTO>>>()
                       ?? OperacionResultado<IEnumerable<ClienteDTO>>.Fail("Respuesta vacía del servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado<IEnumerable<ClienteDTO>>.Fail($"Error al obtener clientes: {ex.Message}");
            }
        }

        /// <summary>
        /// Loads menu groupings as AgrupacionMenuModel items rather than a DTO type. They are
        /// deserialized from the server envelope the same way as the DTO lists.
        /// </summary>
        public async Task<OperacionResultado<IEnumerable<AgrupacionMenuModel>>> ObtenerAgrupacionesMenusAsync(LocalyTpvDTO localytpv)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("api/Inicio/ObtenerAgrupacionesMenus", localytpv);

                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync();
                    return OperacionResultado<IEnumerable<AgrupacionMenuModel>>.Fail(error);
                }

                return await response.Content
                                     .ReadFromJsonAsync<OperacionResultado<IEnumerable<AgrupacionMenuModel>>>()
                       ?? OperacionResultado<IEnumerable<AgrupacionMenuModel>>.Fail("Respuesta vacía del servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado<IEnumerable<AgrupacionMenuModel>>.Fail($"Error al obtener agrupaciones de menú: {ex.Message}");
            }
        }

        /// <summary>
        /// Loads configuration parameters for localytpv through the shared pattern.
        /// CargarDatosIniciales exposes them as its Parametros element.
        /// </summary>
        public async Task<OperacionResultado<IEnumerable<ParametroDTO>>> ObtenerParametrosAsync(LocalyTpvDTO localytpv)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("api/Inicio/ObtenerParametros", localytpv);

                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync();
                    return OperacionResultado<IEnumerable<ParametroDTO>>.Fail(error);
                }

                return await response.Content
                                     .ReadFromJsonAsync<OperacionResultado<IEnumerable<ParametroDTO>>>()
                       ?? OperacionResultado<IEnumerable<ParametroDTO>>.Fail("Respuesta vacía del servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado<IEnumerable<ParametroDTO>>.Fail($"Error al obtener parámetros: {ex.Message}");
            }
        }

        /// <summary>
        /// The only list loader that takes no LocalyTpvDTO. It issues a GET with no body, so it
        /// does not depend on a local and terminal being selected.
        /// </summary>
        public async Task<OperacionResultado<IEnumerable<LocalDTO>>> ObtenerLocalesAsync()
        {
            try
            {
                var response = await _httpClient.GetAsync("api/Inicio/ObtenerLocales");

                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync();
                    return OperacionResultado<IEnumerable<LocalDTO>>.Fail(error);
                }

                return await response.Content
                                     .ReadFromJsonAsync<OperacionResultado<IEnumerable<LocalDTO>>>()
                       ?? OperacionResultado<IEnumerable<LocalDTO>>.Fail("Respuesta vacía del servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado<IEnumerable<LocalDTO>>
                           .Fail($"Error al obtener locales: {ex.Message}");
            }
        }

        /// <summary>
        /// Loads the terminals for a local. Unlike its siblings it reads the body as a string and
        /// deserializes it with Newtonsoft.Json instead of System.Text.Json.
        /// </summary>
        public async Task<OperacionResultado<IEnumerable<TPVDto>>> ObtenerTerminalesAsync(LocalyTpvDTO localytpv)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync(
                    "api/Inicio/ObtenerTerminales",
                    localytpv);

                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync();
                    return OperacionResultado<IEnumerable<TPVDto>>.Fail(error);
                }

                // Reading the body as text first changes the empty-body case.
                // JsonConvert.DeserializeObject returns null for an empty string, so an empty 2xx
                // body yields the "No se pudo deserializar" failure here instead of an exception.
                var contenido = await response.Content.ReadAsStringAsync();
                // Newtonsoft matches property names case-insensitively by default, and fills the
                // IEnumerable<TPVDto> with a concrete List. Malformed JSON throws
                // JsonReaderException or JsonSerializationException, which the general catch
                // reports.
                var resultado = JsonConvert
                                  .DeserializeObject<OperacionResultado<IEnumerable<TPVDto>>>(contenido);

                return resultado
                       ?? OperacionResultado<IEnumerable<TPVDto>>.Fail("No se pudo deserializar la respuesta.");
            }
            catch (Exception ex)
            {
                return OperacionResultado<IEnumerable<TPVDto>>
                           .Fail($"Error al obtener terminales: {ex.Message}");
            }
        }

        /// <summary>
        /// Asks whether the terminal in localytpv exists. Success says whether the call and the
        /// server-side check worked, and the yes/no answer travels separately in Valor, so callers
        /// must read both.
        /// </summary>
        public async Task<OperacionResultado<bool>> ComprobarSiExisteTerminalAsync(LocalyTpvDTO localytpv)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("api/Inicio/ComprobarSiExisteTerminal", localytpv);

                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync();
                    return OperacionResultado<bool>.Fail(error);
                }

                return await response.Content
                                     .ReadFromJsonAsync<OperacionResultado<bool>>()
                       ?? OperacionResultado<bool>.Fail("Respuesta vacía del servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado<bool>.Fail($"Error al comprobar el terminal: {ex.Message}");
            }
        }

        /// <summary>
        /// The route uses a hyphenated lowercase segment, "obtener-tarjetas", unlike the PascalCase
        /// routes around it. It must match the server route exactly as written.
        /// </summary>
        public async Task<OperacionResultado<IEnumerable<TarjetaDTO>>> ObtenerTarjetasAsync(LocalyTpvDTO localytpv)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("api/Inicio/obtener-tarjetas", localytpv);

                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync();
                    return OperacionResultado<IEnumerable<TarjetaDTO>>.Fail(error);
                }

                return await response.Content
                                     .ReadFromJsonAsync<OperacionResultado<IEnumerable<TarjetaDTO>>>()
                       ?? OperacionResultado<IEnumerable<TarjetaDTO>>.Fail("Respuesta vacía del servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado<IEnumerable<TarjetaDTO>>.Fail($"Error al obtener tarjetas: {ex.Message}");
            }
        }

        /// <summary>
        /// Loads the salons for localytpv through the shared pattern. Its result feeds the Salones
        /// element inside the nested tuple of CargarDatosIniciales.
        /// </summary>
        public async Task<OperacionResultado<IEnumerable<SalonDTO>>> ObtenerSalonesAsync(LocalyTpvDTO localytpv)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("api/Inicio/ObtenerSalones", localytpv);

                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync();
                    return OperacionResultado<IEnumerable<SalonDTO>>.Fail(error);
                }

                return await response.Content
                                     .ReadFromJsonAsync<OperacionResultado<IEnumerable<SalonDTO>>>()
                       ?? OperacionResultado<IEnumerable<SalonDTO>>.Fail("Respuesta vacía del servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado<IEnumerable<SalonDTO>>.Fail($"Error al obtener salones: {ex.Message}");
            }
        }

        /// <summary>
        /// Loads the tables for localytpv. CargarDatosIniciales places them at the top level of its
        /// tuple, next to the waiters and products.
        /// </summary>
        public async Task<OperacionResultado<IEnumerable<MesaDTO>>> ObtenerMesasAsync(LocalyTpvDTO localytpv)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("api/Inicio/ObtenerMesas", localytpv);

                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync();
                    return OperacionResultado<IEnumerable<MesaDTO>>.Fail(error);
                }

                return await response.Content
                                     .ReadFromJsonAsync<OperacionResultado<IEnumerable<MesaDTO>>>()
                       ?? OperacionResultado<IEnumerable<MesaDTO>>.Fail("Respuesta vacía del servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado<IEnumerable<MesaDTO>>
                           .Fail($"Error al obtener mesas: {ex.Message}");
            }
        }

        /// <summary>
        /// Checks whether the app is registered. Unlike its siblings, a non-2xx status discards the
        /// server's body and reports a fixed message, so the server's error detail never reaches
        /// the caller.
        /// </summary>
        public async Task<OperacionResultado<bool>> EstaAppRegistradaAsync(LocalyTpvDTO localytpv)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("api/Inicio/EstaAppRegistrada", localytpv);
                if (!response.IsSuccessStatusCode)
                {
                    return OperacionResultado<bool>.Fail("No se pudo verificar el registro de la app.");
                }

                return await response.Content
                                     .ReadFromJsonAsync<OperacionResultado<bool>>()
                       ?? OperacionResultado<bool>.Fail("Respuesta vacía al comprobar registro de la app.");
            }
            catch (Exception ex)
            {
                return OperacionResultado<bool>.Fail($"Error en la validación de registro: {ex.Message}");
            }
        }

        /// <summary>
        /// Loads taxes as ImpuestoModel items through the shared pattern. They become the Impuestos
        /// element of the inner tuple in CargarDatosIniciales.
        /// </summary>
        public async Task<OperacionResultado<IEnumerable<ImpuestoModel>>> ObtenerImpuestosAsync(LocalyTpvDTO localytpv)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("api/Inicio/ObtenerImpuestos", localytpv);

                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync();
                    return OperacionResultado<IEnumerable<ImpuestoModel>>.Fail(error);
                }

                return await response.Content.ReadFromJsonAsync<OperacionResultado<IEnumerable<ImpuestoModel>>>()
                       ?? OperacionResultado<IEnumerable<ImpuestoModel>>.Fail("Respuesta vacía del servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado<IEnumerable<ImpuestoModel>>
                           .Fail($"Error al obtener impuestos: {ex.Message}");
            }
        }

        /// <summary>
        /// Asks the server to validate the date with a parameterless GET. The bool answer arrives
        /// in the envelope's Valor, as in the other bool endpoints.
        /// </summary>
        public async Task<OperacionResultado<bool>> ValidarFechaContraBaseDatosAsync()
        {
            try
            {
                var response = await _httpClient.GetAsync("api/Inicio/ValidarFecha");

                if (!response.IsSuccessStatusCode)
                {
                    // A non-2xx body is passed through unchanged as the failure message, as in the
                    // list loaders.
                    var errorContent = await response.Content.ReadAsStringAsync();
                    return OperacionResultado<bool>.Fail(errorContent);
                }

                return await response.Content
                                     .ReadFromJsonAsync<OperacionResultado<bool>>()
                       ?? OperacionResultado<bool>.Fail("Respuesta vacía del servidor al validar fecha.");
            }
            catch (HttpRequestException)
            {
                // Connection-level failures get a fixed message without ex.Message. This catch
                // must stay above the general one because C# rejects a more specific catch after a
                // general one. An HttpClient timeout throws TaskCanceledException, not
                // HttpRequestException, so a timeout falls to the next catch.
                return OperacionResultado<bool>.Fail("No se pudo conectar con el servidor para validar la fecha.");
            }
            catch (Exception ex)
            {
                return OperacionResultado<bool>.Fail($"Error inesperado al validar la fecha: {ex.Message}");
            }
        }

        /// <summary>
        /// Fetches a single CabeceraPieFacturaDTO rather than a list, with the same status,
        /// null-envelope and exception handling as the list loaders. CargarDatosIniciales requires
        /// it to succeed.
        /// </summary>
        public async Task<OperacionResultado<CabeceraPieFacturaDTO>> ObtenerCabeceraPieFacturaAsync(LocalyTpvDTO localytpv)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync(
                    "api/Inicio/ObtenerCabeceraPieFactura",
                    localytpv);

                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync();
                    return OperacionResultado<CabeceraPieFacturaDTO>.Fail(error);
                }

                return await response.Content
                                     .ReadFromJsonAsync<OperacionResultado<CabeceraPieFacturaDTO>>()
                       ?? OperacionResultado<CabeceraPieFacturaDTO>.Fail("Respuesta vacía del servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado<CabeceraPieFacturaDTO>.Fail(
                    $"Error al obtener cabecera/pie de factura: {ex.Message}");
            }
        }

        /// <summary>
        /// Posts localytpv and returns a single DojoInfoDTO in the server's envelope. Failures
        /// follow the shared pattern, and the exception message names the terminal being detected.
        /// </summary>
        public async Task<OperacionResultado<DojoInfoDTO>> DetectarTerminalDojoAsync(LocalyTpvDTO localytpv)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync(
                    "api/Inicio/DetectarTerminalDojo",
                    localytpv);

                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync();
                    return OperacionResultado<DojoInfoDTO>.Fail(error);
                }

                return await response.Content
                                     .ReadFromJsonAsync<OperacionResultado<DojoInfoDTO>>()
                       ?? OperacionResultado<DojoInfoDTO>.Fail("Respuesta vacía del servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado<DojoInfoDTO>.Fail($"Error al detectar terminal DOJO: {ex.Message}");
            }
        }
        /// <summary>
        /// Asks whether a code may be generated for localytpv. The decision is in Valor and Success
        /// only reports whether the check itself completed.
        /// </summary>
        public async Task<OperacionResultado<bool>> PuedeGenerarCodigoAsync(LocalyTpvDTO localytpv)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("api/Inicio/PuedeGenerarCodigo", localytpv);

                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    // Unlike most siblings, the server body is prefixed with "Error del servidor:
                    // ", so this message differs from the raw body text returned elsewhere.
                    return OperacionResultado<bool>.Fail($"Error del servidor: {errorContent}");
                }

                return await response.Content
                                     .ReadFromJsonAsync<OperacionResultado<bool>>()
                       ?? OperacionResultado<bool>.Fail("Respuesta vacía al comprobar si puede generar código.");
            }
            catch (Exception ex)
            {
                return OperacionResultado<bool>.Fail($"Error en la validación de generación de código: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns a bool in Valor for localytpv, through the same request and envelope pattern as
        /// the other bool endpoints.
        /// </summary>
        public async Task<OperacionResultado<bool>> ObtenerEstadoFiltroSalonesTerminalAsync(LocalyTpvDTO localytpv)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("api/Inicio/ObtenerEstadoFiltroSalonesTerminal", localytpv);

                if (!response.IsSuccessStatusCode)
                {
                    var error = await response.Content.ReadAsStringAsync();
                    return OperacionResultado<bool>.Fail(error);
                }

                return await response.Content
                                     .ReadFromJsonAsync<OperacionResultado<bool>>()
                       ?? OperacionResultado<bool>.Fail("Respuesta vacía del servidor.");
            }
            catch (Exception ex)
            {
                return OperacionResultado<bool>.Fail($"Error al obtener el estado del filtro de salones: {ex.Message}");
            }
        }

        /// <summary>
        /// Loads all startup data in one call and returns it as a nested tuple. Seven named
        /// collections sit at the top level, and the eighth element is an unnamed inner tuple of
        /// Tarjetas, Salones, Impuestos and CabeceraPie, which callers reach as Item8. The result
        /// succeeds only if all eleven data requests succeed. Otherwise it carries the message of
        /// the first failure in a fixed check order.
        /// </summary>
        public async Task<OperacionResultado<(
            IEnumerable<CamareroDTO> Camareros,
            IEnumerable<GrupoDTO> Grupos,
            IEnumerable<ProductoDTO> Productos,
            IEnumerable<MesaDTO> Mesas,
            IEnumerable<ClienteDTO> Clientes,
            IEnumerable<AgrupacionMenuModel> AgrupacionesMenu,
            IEnumerable<ParametroDTO> Parametros,
            (
                IEnumerable<TarjetaDTO> Tarjetas,
                IEnumerable<SalonDTO> Salones,
                IEnumerable<ImpuestoModel> Impuestos,
                CabeceraPieFacturaDTO CabeceraPie
            )
        )>> CargarDatosInicialesAsync(LocalyTpvDTO localytpv)
        {
            try
            {
                // 1) Iniciar todas las llamadas en paralelo
                var camarerosTask = ObtenerCamarerosAsync(localytpv);
                // Each call runs synchronously until its first await inside PostAsJsonAsync, so
                // all twelve requests are already in flight before Task.WhenAll. They all share
                // the one HttpClient and the same localytpv instance.
                var gruposTask = ObtenerGruposAsync(localytpv);
                var productosTask = ObtenerProductosAsync(localytpv);
                var mesasTask = ObtenerMesasAsync(localytpv);
                var clientesTask = ObtenerClientesAsync(localytpv);
                var agrupacionesMenuTask = ObtenerAgrupacionesMenusAsync(localytpv);
                var parametrosTask = ObtenerParametrosAsync(localytpv);
                var tarjetasTask = ObtenerTarjetasAsync(localytpv);
                var salonesTask = ObtenerSalonesAsync(localytpv);
                var impuestosTask = ObtenerImpuestosAsync(localytpv);
                var cabeceraPieTask = ObtenerCabeceraPieFacturaAsync(localytpv);
                var estaAppRegistradaTask = EstaAppRegistradaAsync(localytpv);

                // 2) Esperar todas las tareas a la vez
                await Task.WhenAll(
                    camarerosTask,
                    gruposTask,
                    productosTask,
                    mesasTask,
                    clientesTask,
                    agrupacionesMenuTask,
                    parametrosTask,
                    tarjetasTask,
                    salonesTask,
                    impuestosTask,
                    estaAppRegistradaTask,
                    cabeceraPieTask
                );

                // 3) Si alguna llamada falló, retornamos la falla apropiada
                if (!camarerosTask.Result.Success)
                    return OperacionResultado<(
                        IEnumerable<CamareroDTO>,
                        IEnumerable<GrupoDTO>,
                        IEnumerable<ProductoDTO>,
                        IEnumerable<MesaDTO>,
                        IEnumerable<ClienteDTO>,
                        IEnumerable<AgrupacionMenuModel>,
                        IEnumerable<ParametroDTO>,
                        (
                            IEnumerable<TarjetaDTO>,
                            IEnumerable<SalonDTO>,
                            IEnumerable<ImpuestoModel>,
                            CabeceraPieFacturaDTO
                        )
                    )>.Fail(camarerosTask.Result.MensajeError);

                // The checks run in a fixed order: waiters, groups, products, tables, customers,
                // menu groupings, parameters, cards, salons, taxes, then header/footer. If both
                // groups and tables fail, only the groups message is returned and the tables error
                // is dropped.
                if (!gruposTask.Result.Success)
                    return OperacionResultado<(
                        IEnumerable<CamareroDTO>,
                        IEnumerable<GrupoDTO>,
                        IEnumerable<ProductoDTO>,
                        IEnumerable<MesaDTO>,
                        IEnumerable<ClienteDTO>,
                        IEnumerable<AgrupacionMenuModel>,
                        IEnumerable<ParametroDTO>,
                        (
                            IEnumerable<TarjetaDTO>,
                            IEnumerable<SalonDTO>,
                            IEnumerable<ImpuestoModel>,
                            CabeceraPieFacturaDTO
                        )
                    )>.Fail(gruposTask.Result.MensajeError);

                // Reading Result here does not block. Every child method catches its own
                // exceptions, so each task has already completed successfully after WhenAll.
                if (!productosTask.Result.Success)
                    return OperacionResultado<(
                        IEnumerable<CamareroDTO>,
                        IEnumerable<GrupoDTO>,
                        IEnumerable<ProductoDTO>,
                        IEnumerable<MesaDTO>,
                        IEnumerable<ClienteDTO>,
                        IEnumerable<AgrupacionMenuModel>,
                        IEnumerable<ParametroDTO>,
                        (
                            IEnumerable<TarjetaDTO>,
                            IEnumerable<SalonDTO>,
                            IEnumerable<ImpuestoModel>,
                            CabeceraPieFacturaDTO
                        )
                    )>.Fail(productosTask.Result.MensajeError);

                if (!mesasTask.Result.Success)
                    return OperacionResultado<(
                        IEnumerable<CamareroDTO>,
                        IEnumerable<GrupoDTO>,
                        IEnumerable<ProductoDTO>,
                        IEnumerable<MesaDTO>,
                        IEnumerable<ClienteDTO>,
                        IEnumerable<AgrupacionMenuModel>,
                        IEnumerable<ParametroDTO>,
                        (
                            IEnumerable<TarjetaDTO>,
                            IEnumerable<SalonDTO>,
                            IEnumerable<ImpuestoModel>,
                            CabeceraPieFacturaDTO
                        )
                    )>.Fail(mesasTask.Result.MensajeError);

                if (!clientesTask.Result.Success)
                    return OperacionResultado<(
                        IEnumerable<CamareroDTO>,
                        IEnumerable<GrupoDTO>,
                        IEnumerable<ProductoDTO>,
                        IEnumerable<MesaDTO>,
                        IEnumerable<ClienteDTO>,
                        IEnumerable<AgrupacionMenuModel>,
                        IEnumerable<ParametroDTO>,
                        (
                            IEnumerable<TarjetaDTO>,
                            IEnumerable<SalonDTO>,
                            IEnumerable<ImpuestoModel>,
                            CabeceraPieFacturaDTO
                        )
                    )>.Fail(clientesTask.Result.MensajeError);

                // A menu-groupings failure stops the load even though every earlier list
                // succeeded. The downloaded waiters, groups, products, tables and customers are
                // discarded along with it.
                if (!agrupacionesMenuTask.Result.Success)
                    return OperacionResultado<(
                        IEnumerable<CamareroDTO>,
                        IEnumerable<GrupoDTO>,
                        IEnumerable<ProductoDTO>,
                        IEnumerable<MesaDTO>,
                        IEnumerable<ClienteDTO>,
                        IEnumerable<AgrupacionMenuModel>,
                        IEnumerable<ParametroDTO>,
                        (
                            IEnumerable<TarjetaDTO>,
                            IEnumerable<SalonDTO>,
                            IEnumerable<ImpuestoModel>,
                            CabeceraPieFacturaDTO
                        )
                    )>.Fail(agrupacionesMenuTask.Result.MensajeError);

                if (!parametrosTask.Result.Success)
                    return OperacionResultado<(
                        IEnumerable<CamareroDTO>,
                        IEnumerable<GrupoDTO>,
                        IEnumerable<ProductoDTO>,
                        IEnumerable<MesaDTO>,
                        IEnumerable<ClienteDTO>,
                        IEnumerable<AgrupacionMenuModel>,
                        IEnumerable<ParametroDTO>,
                        (
                            IEnumerable<TarjetaDTO>,
                            IEnumerable<SalonDTO>,
                            IEnumerable<ImpuestoModel>,
                            CabeceraPieFacturaDTO
                        )
                    )>.Fail(parametrosTask.Result.MensajeError);

                // The inner-tuple members (cards, salons, taxes, header/footer) are checked with
                // the same rule as the top-level lists. Any one of them failing fails the whole
                // load.
                if (!tarjetasTask.Result.Success)
                    return OperacionResultado<(
                        IEnumerable<CamareroDTO>,
                        IEnumerable<GrupoDTO>,
                        IEnumerable<ProductoDTO>,
                        IEnumerable<MesaDTO>,
                        IEnumerable<ClienteDTO>,
                        IEnumerable<AgrupacionMenuModel>,
                        IEnumerable<ParametroDTO>,
                        (
                            IEnumerable<TarjetaDTO>,
                            IEnumerable<SalonDTO>,
                            IEnumerable<ImpuestoModel>,
                            CabeceraPieFacturaDTO
                        )
                    )>.Fail(tarjetasTask.Result.MensajeError);

                if (!salonesTask.Result.Success)
                    return OperacionResultado<(
                        IEnumerable<CamareroDTO>,
                        IEnumerable<GrupoDTO>,
                        IEnumerable<ProductoDTO>,
                        IEnumerable<MesaDTO>,
                        IEnumerable<ClienteDTO>,
                        IEnumerable<AgrupacionMenuModel>,
                        IEnumerable<ParametroDTO>,
                        (
                            IEnumerable<TarjetaDTO>,
                            IEnumerable<SalonDTO>,
                            IEnumerable<ImpuestoModel>,
                            CabeceraPieFacturaDTO
                        )
                    )>.Fail(salonesTask.Result.MensajeError);

                if (!impuestosTask.Result.Success)
                    return OperacionResultado<(
                        IEnumerable<CamareroDTO>,
                        IEnumerable<GrupoDTO>,
                        IEnumerable<ProductoDTO>,
                        IEnumerable<MesaDTO>,
                        IEnumerable<ClienteDTO>,
                        IEnumerable<AgrupacionMenuModel>,
                        IEnumerable<ParametroDTO>,
                        (
                            IEnumerable<TarjetaDTO>,
                            IEnumerable<SalonDTO>,
                            IEnumerable<ImpuestoModel>,
                            CabeceraPieFacturaDTO
                        )
                    )>.Fail(impuestosTask.Result.MensajeError);

                // Last of the eleven checks. Reaching the next step means every checked result
                // reported Success.
                if (!cabeceraPieTask.Result.Success)
                    return OperacionResultado<(
                        IEnumerable<CamareroDTO>,
                        IEnumerable<GrupoDTO>,
                        IEnumerable<ProductoDTO>,
                        IEnumerable<MesaDTO>,
                        IEnumerable<ClienteDTO>,
                        IEnumerable<AgrupacionMenuModel>,
                        IEnumerable<ParametroDTO>,
                        (
                            IEnumerable<TarjetaDTO>,
                            IEnumerable<SalonDTO>,
                            IEnumerable<ImpuestoModel>,
                            CabeceraPieFacturaDTO
                        )
                    )>.Fail(cabeceraPieTask.Result.MensajeError);

                // 4) Construimos la tupla final anidada que devolver
                var resultado = (
                    Camareros: camarerosTask.Result.Valor!,
                    Grupos: gruposTask.Result.Valor!,
                    Productos: productosTask.Result.Valor!,
                    Mesas: mesasTask.Result.Valor!,
                    Clientes: clientesTask.Result.Valor!,
                    AgrupacionesMenu: agrupacionesMenuTask.Result.Valor!,
                    Parametros: parametrosTask.Result.Valor!,
                    Adicionales: (
                        Tarjetas: tarjetasTask.Result.Valor!,
                        Salones: salonesTask.Result.Valor!,
                        Impuestos: impuestosTask.Result.Valor!,
                        CabeceraPie: cabeceraPieTask.Result.Valor!
                    )
                );

                // The local tuple carries element names, including Adicionales for the inner
                // tuple. Tuple names are not part of the type, so it converts to the signature's
                // tuple type, and callers see only the names declared in the signature.
                return OperacionResultado<(
                    IEnumerable<CamareroDTO>,
                    IEnumerable<GrupoDTO>,
                    IEnumerable<ProductoDTO>,
                    IEnumerable<MesaDTO>,
                    IEnumerable<ClienteDTO>,
                    IEnumerable<AgrupacionMenuModel>,
                    IEnumerable<ParametroDTO>,
                    (
                        IEnumerable<TarjetaDTO>,
                        IEnumerable<SalonDTO>,
                        IEnumerable<ImpuestoModel>,
                        CabeceraPieFacturaDTO
                    )
                )>.Ok(resultado);
            }
            catch (Exception ex)
            {
                // Unlike the single-request methods, this one also writes the error to the console
                // before returning Fail. Because the child methods catch their own exceptions,
                // this catch covers only exceptions thrown outside those per-request handlers.
                Console.WriteLine($"❌ Error al cargar los datos iniciales: {ex.Message}");
                return OperacionResultado<(
                    IEnumerable<CamareroDTO>,
                    IEnumerable<GrupoDTO>,
                    IEnumerable<ProductoDTO>,
                    IEnumerable<MesaDTO>,
                    IEnumerable<ClienteDTO>,
                    IEnumerable<AgrupacionMenuModel>,
                    IEnumerable<ParametroDTO>,
                    (
                        IEnumerable<TarjetaDTO>,
                        IEnumerable<SalonDTO>,
                        IEnumerable<ImpuestoModel>,
                        CabeceraPieFacturaDTO
                    )
                )>.Fail("Error al cargar los datos iniciales: " + ex.Message);
            }
        }
    }
}
