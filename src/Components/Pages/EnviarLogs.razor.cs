/*
 * Packs recent log files into a ZIP and hands it to the platform share sheet. OnInitialized closes
 * the menu and records the logs folder path, which is shown under the buttons.
 * CompartirZipLogsAsync gathers log-*.txt files from the app data Logs folder and Dojo-*.txt files
 * from the app's Android external files folder. Both sets are filtered to files written in the
 * last 31 days, written into a timestamped archive in the Logs folder, and shared. The _enviando
 * flag disables the share button and changes its label while this runs.
 */
using System.IO.Compression;
using PrivoLor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace PrivoLor.Components.Pages
{
    [Route("/logs")]
    public class EnviarLogs : ComponentBase
    {
        [Inject] private NavigationManager Navigation { get; set; }
        [Inject] IEstadoGlobalService EstadoGlobalService { get; set; }

        /// <summary>
        /// True only from the start of CompartirZipLogsAsync until its finally block, on every path
        /// including early return and error.
        /// </summary>
        private bool _enviando;
        private string _rutaLogs = string.Empty;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "main-content");
            builder.AddMarkupContent(2, "<h2 class=\"mb-3\">📤 Enviar logs de la tablet</h2>\r\n\r\n    ");
            builder.AddMarkupContent(3,
                "<p class=\"mt-1\">\r\n" +
                "        Se creará un ZIP con los archivos de log del <strong>último mes</strong> (incluyendo los registros de <strong>DOJO</strong>) y se abrirá el selector para enviarlo\r\n" +
                "        con la app que elijas (Gmail u otra).\r\n" +
                "    </p>\r\n\r\n    ");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "modal-buttons-inline mt-3");

            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "class", "btn-app btn-app-primary");
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CompartirZipLogsAsync));
            // Disabling the button while _enviando is set keeps a second click from starting
            // another archive.
            builder.AddAttribute(9, "disabled", _enviando);
            builder.AddContent(10, _enviando ? "Preparando ZIP..." : "Compartir logs (31 días)");
            builder.CloseElement();
            builder.AddMarkupContent(11, "\r\n        ");

            builder.OpenElement(12, "button");
            builder.AddAttribute(13, "class", "btn-app btn-app-secondary");
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Volver));
            builder.AddContent(15, "Volver");
            builder.CloseElement();

            builder.CloseElement();

            // The path line appears only once OnInitialized has filled _rutaLogs.
            if (!string.IsNullOrWhiteSpace(_rutaLogs))
            {
                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "mt-2");
                builder.AddAttribute(18, "style", "font-size:12px;opacity:.8;");
                builder.AddMarkupContent(19, "\r\n            Carpeta de logs: ");
                builder.AddContent(20, _rutaLogs);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            EstadoGlobalService.CerrarMenu();
            _rutaLogs = Path.Combine(FileSystem.AppDataDirectory, "Logs");
        }

        private async Task CompartirZipLogsAsync()
        {
            try
            {
                _enviando = true;
                // Asks for a re-render so the button picks up its disabled state and busy label.
                StateHasChanged();

                // 1) Carpeta de logs
                var dir = Path.Combine(FileSystem.AppDataDirectory, "Logs");
                // Creating the folder when it is missing keeps GetFiles from throwing on a device
                // with no logs yet, and gives the ZIP a place to be written.
                Directory.CreateDirectory(dir);

                // 2) Archivos del último mes (>= hoy - 31)
                var limite = DateTime.Today.AddDays(-31);
                // The cutoff is midnight 31 days before today, and only the date part of each
                // write time is compared, so a file written at any hour on the cutoff day is still
                // included.
                var archivos = Directory.GetFiles(dir, "log-*.txt")
                    .Where(f => File.GetLastWriteTime(f).Date >= limite)
                    .ToList();

                // 2b) Archivos de log de DOJO (Dojo-*.txt) en la carpeta externa de la app
                var archivosDojo = new List<string>();
                // Errors reading the external folder are swallowed, so DOJO logs are optional and
                // archivosDojo simply stays empty.
                try
                {
                    // A null external folder gives a null path, which the check below turns into
                    // "no DOJO files".
                    var extDojo = Android.App.Application.Context.GetExternalFilesDir(null)?.AbsolutePath;
                    if (!string.IsNullOrEmpty(extDojo) && Directory.Exists(extDojo))
                    {
                        archivosDojo = Directory.GetFiles(extDojo, "Dojo-*.txt")
                            .Where(f => File.GetLastWriteTime(f).Date >= limite)
                            .ToList();
                    }
                }
                catch (Exception)
                {
                }

                // With nothing to send the method returns early; the finally block still clears
                // _enviando.
                if (archivos.Count == 0 && archivosDojo.Count == 0)
                {
                    EstadoGlobalService.Notificar(
                        "No hay archivos de log (generales ni DOJO) recientes disponibles.",
                        "info");
                    return;
                }

                // 3) Nombre del ZIP
                var codLocal = Preferences.Get("CODIGOCOMANDERO_LOCAL", 0);
                // Both codes read as 0 when never stored, so the name becomes
                // logs-<yyyyMMdd-HHmmss>-0-0.zip.
                var codTpv = Preferences.Get("CODIGOCOMANDERO_NRTPV", 0);
                var fecha = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                string zipName = $"logs-{fecha}-{codLocal}-{codTpv}.zip";

                // 4) Creamos ZIP
                var zipPath = Path.Combine(dir, zipName);
                // Create mode needs a path with no existing file, so an archive left with the same
                // name in the same second is deleted first.
                if (File.Exists(zipPath)) File.Delete(zipPath);

                // The archive is written into the Logs folder, but its .zip name does not match
                // log-*.txt, so later runs never pack old archives.
                using (var zip = System.IO.Compression.ZipFile.Open(zipPath, System.IO.Compression.ZipArchiveMode.Create))
                {
                    foreach (var file in archivos)
                    {
                        // Entries use only the file name, so the folder structure is dropped and
                        // both sources sit flat at the archive root.
                        zip.CreateEntryFromFile(file, Path.GetFileName(file), System.IO.Compression.CompressionLevel.Optimal);
                    }
                    foreach (var file in archivosDojo)
                    {
                        zip.CreateEntryFromFile(file, Path.GetFileName(file), System.IO.Compression.CompressionLevel.Optimal);
                    }
                }

                // 5) Compartir ZIP
                var request = new ShareFileRequest
                {
                    Title = "Enviar logs de la tablet",
                    File = new ShareFile(zipPath)
                };

                // The using block has already disposed the archive, so the file is complete on
                // disk before it is shared.
                await Share.RequestAsync(request);

                EstadoGlobalService.Notificar("Selecciona la app para enviar el ZIP.", "success");
            }
            catch (Exception ex)
            {
                // Any failure, whether building the archive or opening the share sheet, is
                // reported with its exception message.
                EstadoGlobalService.Notificar(
                    "No se pudo preparar el archivo de logs: " + ex.Message,
                    "error");
            }
            finally
            {
                _enviando = false;
                StateHasChanged();
            }
        }


        private void Volver()
        {
            Navigation.NavigateTo("/camareros", forceLoad: true);
        }
    }
}
