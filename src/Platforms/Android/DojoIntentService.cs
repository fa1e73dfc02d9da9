/*
 * Opens an external payment app through intents and turns its activity result into a result object
 * for awaiting callers. Each public method creates its own TaskCompletionSource, installs a
 * callback in the static MainActivity.OnDojoResult delegate and only then starts the activity, so
 * the callback exists before any result can arrive. The two methods share that one delegate, so
 * whichever call ran last decides how the next result is parsed. Charge results are logged and,
 * when authorised, get customer and merchant receipts built by the injected printer service.
 */
using Android.App;
using Android.Content;
using Android.Bluetooth;
using Microsoft.Maui.ApplicationModel;
using PrivoLor.Services;
using Maitre7.Shared.Models.DTOs;

namespace PrivoLor.Platforms.Android
{
    public class DojoIntentService
    {
        /// <summary>
        /// Builds the plain-text customer receipt and, when the result intent carries none, the
        /// merchant receipt from the result intent's extras.
        /// </summary>
        private readonly IFacturaPrinterService _facturaPrinterService;

        public DojoIntentService(IFacturaPrinterService facturaPrinterService)
        {
            _facturaPrinterService = facturaPrinterService;
        }

        private const int RequestCode = 4321; // Código arbitrario para StartActivityForResult

        // Guarda el TaskCompletionSource para devolver el resultado en OnPageResult
        private TaskCompletionSource<DojoResultado> tcs;
        /// <summary>
        /// Kept apart from tcs so that a charge and a connect call each complete their own task
        /// type.
        /// </summary>
        private TaskCompletionSource<DojoCobroResultado> tcsCobro;

        /// <summary>
        /// Abre la aplicación Dojo con la acción indicada, devolviendo el resultado.
        /// </summary>
        /// <param name="packageName">Prefijo de las acciones y extras de la aplicación Dojo</param>
        /// <param name="tipo">1 = inicializar, 4 = abrir la aplicación</param>
        /// <returns>DojoResultado con el estado de la operación</returns>
        public Task<DojoResultado> ConectaDojoAsync(
                string packageName,
                int tipo)
        {
            // Each call replaces the field, so the installed callback completes only the most
            // recent call's task.
            tcs = new TaskCompletionSource<DojoResultado>();

            Intent intent;
            // Any tipo other than 1 or 4 throws here, before the callback is replaced or an
            // activity is started.
            switch (tipo)
            {
                case 1:
                    // Action and extra names are built from the prefix: with packageName "a.b" the
                    // action is "a.b.action.INIT".
                    intent = new Intent(packageName + ".action.INIT")
                        .PutExtra(packageName + ".extra.INIT_RESULT", true)
                        .PutExtra(packageName + ".extra.INIT_RESULT_DETAIL", "OK");
                    break;
                case 4:
                    intent = new Intent(packageName + ".action.OPEN_APP");
                    break;
                default:
                    throw new ArgumentException("Tipo de acción no válida");
            }

            // Guarda el resultado en OnActivityResult
            MainActivity.OnDojoResult = (reqCode, resultCode, data) =>
            {
                // A result other than Ok, or Ok without data, is reported as NoExiste with a fixed
                // detail.
                if (resultCode == Result.Ok && data != null)
                {
                    bool inited = data.GetBooleanExtra(packageName + ".extra.INIT_RESULT", false);
                    string initResult = data.GetStringExtra(packageName + ".extra.INIT_RESULT_DETAIL") ?? "";
                    // The detail string decides the state: "A10" gives Cancelado, and a missing
                    // detail becomes "" and falls through to NoSoportado.
                    DojoEstado estado = initResult switch
                    {
                        "OK" or "COMPLETED" => DojoEstado.Exito,
                        "E1" => DojoEstado.Fallido,
                        "A10" => DojoEstado.Cancelado,
                        "T1" => DojoEstado.Timeout,
                        _ => DojoEstado.NoSoportado
                    };

                    tcs?.SetResult(new DojoResultado
                    {
                        Estado = estado,
                        Detalle = initResult
                    });
                }
                else
                {
                    tcs?.SetResult(new DojoResultado
                    {
                        Estado = DojoEstado.NoExiste,
                        Detalle = "Cancelado o sin resultado"
                    });
                }
            };

            Platform.CurrentActivity.StartActivityForResult(intent, RequestCode);

            return tcs.Task;
        }

        /// <summary>
        /// amountCents is sent unchanged as an integer extra, and esDevolucion picks the REFUND
        /// action over SALE.
        /// </summary>
        public Task<DojoCobroResultado> CobrarAsync(string packageName,
        int amountCents, bool esDevolucion)
        {
            tcsCobro = new TaskCompletionSource<DojoCobroResultado>();

            // Construir Intent
            var intent = new Intent(esDevolucion ? (packageName + ".action.REFUND") : (packageName + ".action.SALE"))
            .PutExtra(packageName + ".extra.BASE_AMOUNT", amountCents);

            // Guarda el resultado en OnActivityResult

            MainActivity.OnDojoResult = (reqCode, resultCode, data) =>
            {
                // A fresh result object per activity result; string properties without a default
                // start null, which the later ??= assignments rely on.
                var resultado = new DojoCobroResultado();

                if (resultCode == Result.Ok && data != null)
                {
                    // Pago parcial múltiple
                    bool splitBill = data.GetBooleanExtra(packageName + ".extra.SPLIT_BILL", false);
                    // A split bill carries one Bundle extra per partial payment, named by the
                    // strings in the PAYMENT_KEYS list.
                    if (splitBill)
                    {
                        IList<string> paymentKeys = data.GetStringArrayListExtra(packageName + ".extra.PAYMENT_KEYS");
                        double totalCobrado = 0;
                        double totalPropina = 0;
                        if (paymentKeys != null && paymentKeys.Count > 0)
                        {
                            foreach (var key in paymentKeys)
                            {
                                // Keys whose bundle is missing are skipped and add nothing to the
                                // totals.
                                var paymentBundle = data.GetBundleExtra(key);
                                if (paymentBundle != null)
                                {
                                    int baseAmount = paymentBundle.GetInt(packageName + ".extra.BASE_AMOUNT", 0);
                                    int gratuityAmount = paymentBundle.GetInt(packageName + ".extra.GRATUITY_AMOUNT", 0);
                                    // Amounts arrive in cents: base 1250 and gratuity 150 add
                                    // 14.00 to the collected total and 1.50 to the tip.
                                    totalCobrado += (baseAmount + gratuityAmount) / 100.0;
                                    totalPropina += gratuityAmount / 100.0;
                                    // The ??= with a non-null fallback means the first bundle sets
                                    // the value, even to "", and later bundles do not replace it.
                                    resultado.IdTransaccion ??= paymentBundle.GetString(packageName + ".extra.TRANSACTION_ID") ?? "";
                                    resultado.CodigoAutorizacion ??= paymentBundle.GetString(packageName + ".extra.AUTH_CODE") ?? "";
                                    resultado.IdentificadorRTS = data.GetStringExtra(packageName + ".extra.CARD_SCHEME") ?? "";
                                    resultado.TerminalId ??= paymentBundle.GetString(packageName + ".extra.TERMINAL_ID") ?? "";
                                    resultado.MerchantId ??= paymentBundle.GetString(packageName + ".extra.MERCHANT_ID") ?? "";
                                }
                            }
                            int totalBaseAmount = data.GetIntExtra(packageName + ".extra.TOTAL_BASE_AMOUNT", 0);
                            double totalOperacion = totalBaseAmount / 100.0;
                            resultado.SplitBill = true;
                            // Tips are taken out before comparing with the total base. For
                            // payments of 10.00 and 4.00 plus a 1.50 tip against a 14.00 total,
                            // |15.50 - 1.50 - 14.00| = 0, so PagoCompleto is true; the one-cent
                            // tolerance absorbs double rounding.
                            resultado.PagoCompleto = Math.Abs(totalCobrado - totalPropina - totalOperacion) < 0.01;
                            resultado.Estado = DojoEstado.Exito;
                            resultado.TotalCobrado = totalCobrado;
                            resultado.Propina = totalPropina;
                            resultado.Detalle = $"Pago parcial múltiple ({paymentKeys.Count} pagos)";
                            resultado.FechaOperacion = DateTime.Now;
                            resultado.RawData = data.Extras?.ToString() ?? "";
                        }
                    }

                    // Read on both the split and the single-payment path, so an authorised split
                    // result also gets its amounts and receipts below.
                    string transactionResult = data.GetStringExtra(packageName + ".extra.TRANSACTION_RESULT") ?? "";
                    resultado.Detalle = transactionResult;

                    if (transactionResult == "AUTHORISED")
                    {
                        resultado.Estado = DojoEstado.Exito;
                        resultado.PagoCompleto = true;
                        // A missing amount extra yields 0 rather than an exception, and cents are
                        // converted to currency units.
                        resultado.TotalCobrado = data.HasExtra(packageName + ".extra.BASE_AMOUNT")
                            ? data.GetIntExtra(packageName + ".extra.BASE_AMOUNT", 0) / 100.0
                            : 0;
                        resultado.Propina = data.HasExtra(packageName + ".extra.GRATUITY_AMOUNT")
                            ? data.GetIntExtra(packageName + ".extra.GRATUITY_AMOUNT", 0) / 100.0
                            : 0;
                        // Recibo cliente
                        string reciboCliente = _facturaPrinterService.GenerarReciboPlanoDesdeIntent(data, esDevolucion);
                        // The merchant receipt is read from a fixed key not built from
                        // packageName; only a blank value makes the printer service generate one.
                        string reciboComercio = data.GetStringExtra("com.dojo.pos.RECEIPT_MERCHANT") ?? "";
                        if (string.IsNullOrWhiteSpace(reciboComercio))
                        {
                            reciboComercio = _facturaPrinterService.GenerarReciboComercioDesdeIntent(data);
                        }
                        resultado.ReciboCliente = reciboCliente;
                        resultado.ReciboComercio = reciboComercio;
                    }
                    else
                    {
                        // A split bill keeps the Exito state set above; otherwise the state is
                        // Fallido and the raw code goes in brackets, so a missing
                        // TRANSACTION_RESULT gives "Rechazado o no autorizado: []".
                        if (!resultado.SplitBill)
                        {
                            resultado.Estado = DojoEstado.Fallido;
                            resultado.Detalle = $"Rechazado o no autorizado: [{transactionResult}]";
                        }
                    }

                    // These top-level fields are filled on every Ok result; the ??= ones keep
                    // values already taken from a split payment's first bundle.
                    resultado.CodigoResultado = data.GetStringExtra(packageName + ".extra.TRANSACTION_RESULT_CODE") ?? "";
                    resultado.DetalleResultado = data.GetStringExtra(packageName + ".extra.TRANSACTION_RESULT_DETAIL") ?? "";
                    resultado.IdTransaccion ??= data.GetStringExtra(packageName + ".extra.TRANSACTION_ID") ?? "";
                    resultado.CodigoAutorizacion = data.GetStringExtra(packageName + ".extra.AUTH_CODE") ?? "";
                    resultado.TipoTarjeta = data.GetStringExtra(packageName + ".extra.CARD_TYPE") ?? "";
                    resultado.ModoEntrada = data.GetStringExtra(packageName + ".extra.ENTRY_MODE") ?? "";
                    resultado.TerminalId ??= data.GetStringExtra(packageName + ".extra.TERMINAL_ID") ?? "";
                    resultado.MerchantId ??= data.GetStringExtra(packageName + ".extra.MERCHANT_ID") ?? "";
                    resultado.Pan = data.GetStringExtra(packageName + ".extra.PAN") ?? "";
                    resultado.NombreTarjeta = data.GetStringExtra(packageName + ".extra.CARD_APPLICATION_LABEL") ?? "";
                    resultado.MetodoVerificacion = data.GetStringExtra(packageName + ".extra.CARDHOLDER_VERIFICATION_METHOD") ?? "";
                    resultado.MensajeError = data.GetStringExtra(packageName + ".extra.ERROR_MESSAGE") ?? "";
                    resultado.IdentificadorRTS = data.GetStringExtra(packageName + ".extra.CARD_SCHEME") ?? "";
                    resultado.FechaOperacion = DateTime.Now;
                    // RawData holds the Bundle's string form, or "" when the intent has no extras.
                    resultado.RawData = data.Extras?.ToString() ?? "";

                    // The result is logged before the task is completed, in this branch and in the
                    // cancel branch.
                    Logging.DojoLogger.GuardarLog(resultado);
                    tcsCobro?.SetResult(resultado);
                }
                else
                {
                    // Not Ok, or Ok without data, is treated as a user cancellation with the
                    // NoExiste state.
                    resultado.Estado = DojoEstado.NoExiste;
                    resultado.Detalle = "Cancelado por el usuario";
                    Logging.DojoLogger.GuardarLog(resultado);
                    tcsCobro?.SetResult(resultado);
                }
            };

            Platform.CurrentActivity.StartActivityForResult(intent, RequestCode);

            return tcsCobro.Task;
        }
    }

    /// <summary>
    /// Result of ConectaDojoAsync: a state plus the raw detail string, which defaults to "" so it
    /// is never null.
    /// </summary>
    public class DojoResultado
    {
        public DojoEstado Estado { get; set; }
        public string Detalle { get; set; } = "";
    }
}
