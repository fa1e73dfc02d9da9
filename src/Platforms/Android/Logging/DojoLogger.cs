/*
 * Writes a text record of each card payment result to a per-day file in the app's external files
 * folder, and lets the user open today's file in another app. GuardarLog first prunes old files,
 * then formats the result through GenerarTextoLog, which masks the card number and cardholder
 * name, and appends it to a file named from the local date. AbrirUltimoLog rebuilds the same name
 * and hands the file to a viewer through a FileProvider. Each public method catches every
 * exception, so logging problems never reach the payment flow.
 */
using Android.App;
using AndroidX.Core.Content;

using Maitre7.Shared.Models.DTOs;
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace PrivoLor.Platforms.Android.Logging;

public static class DojoLogger
{
    // ===============================
    // GUARDAR LOG
    // ===============================
    public static void GuardarLog(DojoCobroResultado resultado)
    {
        try
        {
            // Cleanup runs before the new entry is written, and today's file is inside the 31-day
            // window, so it is never removed by this call.
            LimpiarLogsAntiguos();

            string texto = GenerarTextoLog(resultado);

            // The yyyyMMdd format puts exactly eight date digits after the five-character prefix,
            // which LimpiarLogsAntiguos relies on when it parses names back.
            string nombre = $"Dojo-{DateTime.Now:yyyyMMdd}.txt";

            string carpeta = global::Android.App.Application.Context
                .GetExternalFilesDir(null)
                .AbsolutePath;

            string ruta = Path.Combine(carpeta, nombre);

            // AppendAllText creates the file when missing, so all payments of one day accumulate
            // in one file, each block followed by an extra blank line.
            File.AppendAllText(ruta,
                texto + Environment.NewLine);
        }
        catch (Exception)
        {
            // No rompemos el cobro si falla el log
        }
    }

    // ===============================
    // BORRADO AUTOMÁTICO (+31 DÍAS)
    // ===============================
    private static void LimpiarLogsAntiguos()
    {
        try
        {
            string? carpeta = global::Android.App.Application.Context
                .GetExternalFilesDir(null)
                ?.AbsolutePath;

            // When no external folder is available, cleanup is skipped rather than failing.
            if (string.IsNullOrEmpty(carpeta))
                return;
            DirectoryInfo dirInfo = new DirectoryInfo(carpeta);

            if (!dirInfo.Exists)
                return;
            // Only names starting with Dojo- and ending in .txt are considered, so other files in
            // the folder are left alone.
            var archivos = dirInfo.GetFiles("Dojo-*.txt");

            // A file is deleted only when its date is strictly earlier than this midnight: one
            // dated 31 days ago is kept, one dated 32 days ago is removed.
            DateTime limite = DateTime.Today.AddDays(-31);

            foreach (var archivo in archivos)
            {
                bool borrar = false;

                string nombre = archivo.Name;

                // Formato esperado: Dojo-20260506.txt
                if (nombre.Length >= 13)
                {
                    // The length check keeps Substring(5, 8) inside the name; a name like
                    // Dojo-abcd.txt passes it but fails parsing and falls back to the modification
                    // date.
                    string fechaTexto =
                        nombre.Substring(5, 8);

                    if (DateTime.TryParseExact(
                            fechaTexto,
                            "yyyyMMdd",
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.None,
                            out DateTime fechaArchivo))
                    {
                        if (fechaArchivo < limite)
                            borrar = true;
                    }
                    else
                    {
                        // Si no tiene el nombre esperado,
                        // usamos fecha modificación
                        if (archivo.LastWriteTime.Date < limite)
                            borrar = true;
                    }
                }
                else
                {
                    // Names too short to hold eight date digits are judged by their last write
                    // date instead.
                    if (archivo.LastWriteTime.Date < limite)
                        borrar = true;
                }

                // A failed delete ends the loop through the outer catch, so remaining old files
                // wait for the next save.
                if (borrar)
                    archivo.Delete();
            }
        }
        catch (Exception)
        {
            // No detenemos el programa por limpieza de logs
        }
    }

    // ===============================
    // CONVERTIR OBJETO A TEXTO
    // ===============================
    private static string GenerarTextoLog(
        DojoCobroResultado r)
    {
        StringBuilder sb = new();

        sb.AppendLine("════════════════════════════════════");
        sb.AppendLine($"📅 {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"Estado: {r.Estado} - {r.Detalle}");
        sb.AppendLine($"Autorizado: {r.PagoCompleto}");
        // Amounts use the device's current culture, so the decimal separator depends on its
        // locale.
        sb.AppendLine($"Total: {r.TotalCobrado:0.00}€ | Propina: {r.Propina:0.00}€");
        // Receipts and raw data are recorded only as present or absent, never their contents.
        sb.AppendLine($"Recibo cliente: {(string.IsNullOrWhiteSpace(r.ReciboCliente) ? "NO" : "SÍ")}");
        sb.AppendLine($"Recibo comercio: {(string.IsNullOrWhiteSpace(r.ReciboComercio) ? "NO" : "SÍ")}");
        sb.AppendLine($"ID Transacción: {r.IdTransaccion}");
        sb.AppendLine($"Código Resultado: {r.CodigoResultado} - Detalle: {r.DetalleResultado}");
        sb.AppendLine($"AuthCode: {r.CodigoAutorizacion}");
        sb.AppendLine($"CardScheme: {r.IdentificadorRTS}");
        sb.AppendLine($"CardType: {r.TipoTarjeta} | Entrada: {r.ModoEntrada}");
        sb.AppendLine($"PAN: {EnmascararPan(r.Pan)}");
        sb.AppendLine($"Nombre Tarjeta: {EnmascararNombre(r.NombreTarjeta)}");
        sb.AppendLine($"Método Verificación: {r.MetodoVerificacion}");
        sb.AppendLine($"Terminal ID: {r.TerminalId} | Merchant ID: {r.MerchantId}");
        sb.AppendLine($"RawData: {(string.IsNullOrWhiteSpace(r.RawData) ? "NO" : "SÍ")}");
        sb.AppendLine($"Mensaje de error: {r.MensajeError}");
        sb.AppendLine("════════════════════════════════════");

        return sb.ToString();
    }

    // Solo se muestran los 4 últimos caracteres del PAN
    private static string EnmascararPan(string? pan)
    {
        if (string.IsNullOrEmpty(pan))
            return string.Empty;

        // Math.Min avoids a negative count: a 3-character PAN is shown whole, while a 16-digit one
        // becomes 12 asterisks plus its last four digits.
        int visibles = Math.Min(4, pan.Length);

        return new string('*', pan.Length - visibles)
            + pan.Substring(pan.Length - visibles);
    }

    // Solo se muestra la inicial de cada palabra del nombre
    private static string EnmascararNombre(string? nombre)
    {
        if (string.IsNullOrEmpty(nombre))
            return string.Empty;

        StringBuilder sb = new();
        // inicio is true at the start and after each whitespace, so only the first letter of each
        // word survives: "ANA MARIA" becomes "A** M****".
        bool inicio = true;

        foreach (char c in nombre)
        {
            if (char.IsWhiteSpace(c))
            {
                sb.Append(c);
                inicio = true;
            }
            else
            {
                sb.Append(inicio ? c : '*');
                inicio = false;
            }
        }

        return sb.ToString();
    }

    // ===============================
    // ABRIR ÚLTIMO LOG
    // ===============================
    public static void AbrirUltimoLog()
    {
        try
        {
            string carpeta = global::Android.App.Application.Context
                .GetExternalFilesDir(null)
                .AbsolutePath;

            // Built from today's date, so a file from an earlier day is never opened here and the
            // toast is shown instead.
            string nombre =
                $"Dojo-{DateTime.Now:yyyyMMdd}.txt";

            string ruta =
                Path.Combine(carpeta, nombre);

            if (!File.Exists(ruta))
            {
                global::Android.Widget.Toast.MakeText(
                    global::Android.App.Application.Context,
                    "No hay log disponible",
                    global::Android.Widget.ToastLength.Short)
                    .Show();

                return;
            }

            Java.IO.File archivo =
                new Java.IO.File(ruta);

            // The authority must match a FileProvider declared for this package that covers this
            // folder; otherwise GetUriForFile throws and the catch drops it silently.
            global::Android.Net.Uri uri =
                FileProvider.GetUriForFile(
                    global::Android.App.Application.Context,
                    global::Android.App.Application.Context.PackageName
                    + ".fileprovider",
                    archivo);

            global::Android.Content.Intent intent =
                new global::Android.Content.Intent(
                    global::Android.Content.Intent.ActionView);

            intent.SetDataAndType(
                uri,
                "text/plain");

            // NewTask is required when starting an activity from the application context, and the
            // read grant lets the viewing app open the content URI.
            intent.SetFlags(
                global::Android.Content.ActivityFlags.NewTask |
                global::Android.Content.ActivityFlags.GrantReadUriPermission);

            // If no installed app handles text/plain, StartActivity throws and nothing visible
            // happens, since the exception is swallowed.
            global::Android.App.Application.Context.StartActivity(intent);
        }
        catch (Exception)
        {
        }
    }
}
