/*
 * Builds printable text for thermal receipt printers: table invoices and pro-forma bills, QR
 * commands, and card-payment receipts from Android Intent extras. For invoices and pro-formas the
 * lines are taken as given or fetched per table, menu child lines are filtered out, and the table,
 * client, tax and header/footer settings are read from the injected services and global state. The
 * text is then appended in a fixed order: header, optional QR, client block, title, info block,
 * item lines, total, tax breakdown and footer. The usar80mm flag selects a width of 32 or 48
 * characters. Bold, size and alignment are set by ESC/POS escape characters mixed into the same
 * string, with raw bytes stored one per char.
 */
using System.Text;
using PrivoLor.Services;
using Maitre7Shared.Models.DTOs;
using PrivoLor.Helpers;
using Maitre7.Shared.Models.DTOs;
using Maitre7Shared.Models.Tablas;

namespace PrivoLor.Services
{
	/// <summary>
	/// Holds no state of its own between calls; every document is built in a fresh StringBuilder
	/// from the three injected services.
	/// </summary>
	public class FacturaPrinterService : IFacturaPrinterService
	{
		private readonly IPedidoServicio _pedidoServicio;
		private readonly IEstadoGlobalService _estadoGlobal;
		private readonly IMesaServicio _mesaServicio;
		/// <summary>
		/// Line widths in characters per printed line: 32 for 58 mm paper and 48 for 80 mm paper.
		/// Every truncation and padding in this class is measured against one of these.
		/// </summary>
		private const int Ancho58mm = 32;
		private const int Ancho80mm = 48;

		/// <summary>
		/// Width of the '=' separators, three characters short of the line and never under 10. For
		/// example, 32 gives 29 and 48 gives 45.
		/// </summary>
		private int AnchoLineaSeparador(int ancho) => Math.Max(10, ancho - 3);
		private int AnchoLineaGuiones(int ancho) => Math.Max(10, ancho - 1);

		public FacturaPrinterService(
			IPedidoServicio pedidoServicio,
			IEstadoGlobalService estadoGlobal,
			IMesaServicio mesaServicio)
		{
			_pedidoServicio = pedidoServicio;
			_estadoGlobal = estadoGlobal;
			_mesaServicio = mesaServicio;
		}

		/// <summary>
		/// Produces the invoice text for a table. Passing a factura with a preassigned number, a
		/// payment type or a split flag changes the numbering, the payment lines and the per-diner
		/// line. Passing a non-empty lineas list skips the order lookup.
		/// </summary>
		public async Task<string> GenerarFacturaAsync(int nrMesa, LocalyTpvDTO localyTpv, bool usar80mm = false, FacturaDTO? factura = null, List<PedidoDTO>? lineas = null, string? qrVF = null)
		{
			int ancho = usar80mm ? Ancho80mm : Ancho58mm;
			var sb = new StringBuilder();
			bool esDivision = factura?.EsDivisionMesa == true;
			List<PedidoDTO> pedidos;
			// Explicit lines win only when the list has items; a null or empty list falls back to
			// the table's stored orders.
			if (lineas != null && lineas.Any())
				pedidos = lineas;
			else
			{
				var resPedidos = await _pedidoServicio.ObtenerPedidosPorMesaAsync(nrMesa, localyTpv.Local);
				pedidos = resPedidos.Valor ?? [];
			}
			// The filter is applied whichever source was used, so menu child lines are never
			// printed or summed.
			pedidos = FiltrarPedidosParaImpresion(pedidos);
			var mesas = await _mesaServicio.ObtenerMesasAsync(localyTpv, false);
			var mesa = mesas.Valor?.FirstOrDefault(m => m.NrMesa == nrMesa);
			// A table with no record or with zero or negative covers counts as one diner, so the
			// per-diner split below never divides by zero. For example, 0 gives 1 and 4 gives 4.
			int comensales = (mesa?.Cubiertos ?? 0) <= 0 ? 1 : mesa!.Cubiertos;
			string mesaParaImprimir = ObtenerTextoMesaParaImpresion(nrMesa, mesa?.Etiqueta, esDivision);
			// The preassigned invoice number from factura wins; otherwise the table's current
			// number is used, or 0 if the table was not found.
			int nrFactura = factura?.NrFacturaPreasignada ?? mesa?.NrFactura ?? 0;
			var resPrefijo = await _mesaServicio.ObtenerFacturaBTAsync(new FacturaDTO
			{
				NrMesa = nrMesa,
				LocalyTpv = localyTpv,
				NrFactura = nrFactura,
				EsDivisionMesa = esDivision
			});
			// If the invoice prefix lookup fails, a placeholder such as "??/125" is printed
			// instead, so the ticket still prints.
			string prefijo = resPrefijo.Success ? resPrefijo.Valor : $"??/{nrFactura}";
			var resCliente = await _mesaServicio.ObtenerClienteMesaAsync(nrMesa, localyTpv.Local);
			double codigoCliente = resCliente.Valor;
			// A client code with no match in the cached client list leaves cliente null, which
			// later makes the title "FACTURA SIMPLIFICADA".
			var cliente = _estadoGlobal.Clientes.FirstOrDefault(c => c.Cliente == codigoCliente);
			var impuestos = _estadoGlobal.Impuestos;
			string tipoDesglose = _estadoGlobal.Configuracion.TipoDesglose;
			string descImpuesto = _estadoGlobal.Configuracion.DescripcionImpuesto;
			double total = 0, bruto = 0, descuentoTotal = 0, sumaCuotasIva = 0, baseTotal = 0;
			DateTime now = DateTime.Now;
			int anchoG = AnchoLineaSeparador(ancho);

			var tipoCab = typeof(CabeceraPieFacturaDTO);
			var cab = _estadoGlobal.CabeceraPieFactura;
			// Reads Cabecera1 to Cabecera5 by reflection. A property that does not exist, or a
			// blank value, prints nothing, so renaming those properties silently drops header
			// lines.
			for (int i = 1; i <= 5; i++)
			{
				var prop = $"Cabecera{i}";
				var valProp = tipoCab.GetProperty(prop)?.GetValue(cab) as string;
				if (!string.IsNullOrWhiteSpace(valProp))
				{
					var texto = valProp.Trim();
					if (texto.Length > ancho) texto = texto.Substring(0, ancho);
					sb.AppendLine(CentrarTexto(texto, ancho));
				}
			}

			// The QR goes right under the header, and only when a non-blank payload is given. The
			// reset afterwards makes sure no alignment or bold carries into the client block.
			if (!string.IsNullOrWhiteSpace(qrVF))
			{
				AgregarQrEscPosCentrado(sb, qrVF, usar80mm);
				ForzarModoNormal(sb);
			}

			sb.AppendLine();

			// The client block is printed only if at least one field has content. The title,
			// however, depends only on cliente being non-null.
			if (cliente != null && (!string.IsNullOrWhiteSpace(cliente.Nombre)
				|| !string.IsNullOrWhiteSpace(cliente.Domicilio)
				|| !string.IsNullOrWhiteSpace(cliente.Dni)
				|| !string.IsNullOrWhiteSpace(cliente.Poblacion)
				|| !string.IsNullOrWhiteSpace(cliente.Provincia)
				|| cliente.CodPostal > 0
				|| !string.IsNullOrWhiteSpace(cliente.Telefono)))
			{
				ForzarModoNormal(sb);
				string l = new string('=', anchoG);
				sb.AppendLine(l);
				void AddCli(string? t) { if (!string.IsNullOrWhiteSpace(t)) { var x = t.Trim(); if (x.Length > ancho) x = x.Substring(0, ancho); sb.AppendLine(x); } }
				AddCli(cliente.Nombre);
				AddCli(cliente.Domicilio);
				if (!string.IsNullOrWhiteSpace(cliente.Dni)) sb.AppendLine($"NIF: {cliente.Dni}");
				// Postcode and town share one line. A zero postcode still prints as "0 Town",
				// because the condition is met by the town alone.
				if (!string.IsNullOrWhiteSpace(cliente.Poblacion) || cliente.CodPostal > 0) { var x = $"{cliente.CodPostal} {cliente.Poblacion}".Trim(); if (x.Length > ancho) x = x.Substring(0, ancho); sb.AppendLine(x); }
				AddCli(cliente.Provincia);
				if (!string.IsNullOrWhiteSpace(cliente.Telefono)) sb.AppendLine($"Tlf: {cliente.Telefono}");
				sb.AppendLine(l);
				sb.AppendLine();
			}

			string tipoDoc = cliente != null ? "FACTURA" : "FACTURA SIMPLIFICADA";
			if (tipoDoc.Length > ancho) tipoDoc = tipoDoc.Substring(0, ancho);
			// On 80 mm the title is centred by the printer's alignment command with enlarged
			// print, and each mode is reset afterwards. On 58 mm it is centred with leading spaces
			// and only emphasis is switched on.
			if (usar80mm)
			{
				string escTamFact = "\x1B!" + (char)0x30;
				sb.Append("\x1B" + "E" + "\x01");
				sb.Append(escTamFact);
				sb.Append("\x1B" + "a" + (char)1);
				sb.AppendLine(tipoDoc);
				sb.Append("\x1B" + "!" + (char)0);
				sb.Append("\x1B" + "E" + (char)0);
				sb.Append("\x1B" + "a" + (char)0);
			}
			else
			{
				sb.Append("\x1B" + "E" + "\x01");
				sb.AppendLine(CentrarTexto(tipoDoc, ancho));
				sb.Append("\x1B" + "E" + (char)0);
			}
			sb.AppendLine();
			string cA = "CA: " + _estadoGlobal.CamareroActual.Cajero;
			string f = now.ToString("dd-MM-yyyy");
			string h = now.ToString("HH:mm:ss");
			ForzarModoNormal(sb);
			sb.AppendLine(new string('=', anchoG));
			if (usar80mm)
			{
				// The date, cashier and time columns are 14, 10 and 10 wide (34 in all). The line
				// is cut so that a space and the prefix still fit in 48. For example, a
				// 5-character prefix allows up to 42 characters before it.
				string l1 = (f.PadRight(14) + cA.PadRight(10) + h.PadRight(10));
				if (l1.Length > ancho - prefijo.Length - 1) l1 = l1.Substring(0, ancho - prefijo.Length - 1);
				sb.AppendLine(l1 + " " + prefijo);
				string l2 = ("Mesa: " + mesaParaImprimir).PadRight(ancho / 2) + $"Cubiertos: {mesa?.Cubiertos ?? 1}";
				if (l2.Length > ancho) l2 = l2.Substring(0, ancho);
				sb.AppendLine(l2);
			}
			else
			{
				// On 58 mm the table and cashier each take a third of the width (10 columns),
				// followed by the time. The date goes on its own line, and the prefix shares a
				// line with the covers.
				string l1 = ("Mesa: " + mesaParaImprimir).PadRight(ancho / 3) + (cA ?? "").PadRight(ancho / 3) + h;
				if (l1.Length > ancho) l1 = l1.Substring(0, ancho);
				sb.AppendLine(l1);
				sb.AppendLine(f);
				string l2 = (prefijo ?? "").PadRight(ancho / 2) + $"Cubiertos: {mesa?.Cubiertos ?? 1}";
				if (l2.Length > ancho) l2 = l2.Substring(0, ancho);
				sb.AppendLine(l2);
			}
			sb.AppendLine(new string('=', anchoG));
			ForzarModoNormal(sb);

			// The column header is written once, before the first item, so a table with no lines
			// prints no item header at all.
			bool primera = true;
			foreach (var p in pedidos)
			{
				ForzarModoNormal(sb);
				if (primera)
				{
					ForzarModoNormal(sb);
					sb.AppendLine(new string('=', anchoG));
					// The gap puts "IMPORTE" flush with the separator's end: 29 - 13 - 7 = 9
					// spaces on 58 mm, and 45 - 20 = 25 on 80 mm.
					string hdr = "CAN. PRODUCTO"; int s58 = anchoG - hdr.Length - "IMPORTE".Length; if (s58 < 1) s58 = 1; sb.AppendLine(hdr + new string(' ', s58) + "IMPORTE");
					sb.AppendLine(new string('=', anchoG));
					primera = false;
				}
				// Each line amount is rounded to cents before it is summed, so the printed total
				// equals the sum of the printed lines, the subtotal line ("S") left out.
				double imp = Math.Round(p.ImporteLinea, 2);
				if (usar80mm)
				{
					// The 80 mm item row is a 4-wide right-aligned quantity, a space, the name cut
					// or padded to 30, and the amount right-aligned in 48 - 35 = 13 columns,
					// totalling 48.
					int anchoDescProd = 30;
					var desc = p.Nombre.Length > anchoDescProd ? p.Nombre[..anchoDescProd] : p.Nombre;
					desc = desc.PadRight(anchoDescProd);
					int anchoImporte = ancho - (5 + anchoDescProd);
					if (anchoImporte < 8) anchoImporte = 8;
					var impStr = imp.ToString("0.00").PadLeft(anchoImporte);
					sb.AppendLine($"{p.Cantidad,4} {desc}{impStr}");
				}
				else
				{
					// On 58 mm each item takes two printed lines, because the name and the amount
					// do not fit side by side.
					AppendLineaProducto58mm(sb, ancho, p.Cantidad, p.Nombre, imp);
				}
				if (p.Tipo != "S") total += imp;
				bruto += Math.Round(p.PrecioUnitario * p.Cantidad, 2);
				descuentoTotal += Math.Round(p.Descuento, 2);
				double cuotaIvaLinea = PrivoLor.Helpers.FuncionesComunesHelper.CalcularImporteIVA(imp, p.TipoIVA, [.. impuestos], tipoDesglose);
				baseTotal += imp - cuotaIvaLinea;
				sumaCuotasIva += cuotaIvaLinea;
			}
			sb.AppendLine();

			string textoTotal = "TOTAL";
			// A non-blank payment name replaces the word TOTAL and is upper-cased. The label is
			// padded to 16 or 10 so that the amounts start in one column.
			if (factura != null && !string.IsNullOrWhiteSpace(factura.NombreCobro))
				textoTotal = factura.NombreCobro.ToUpper();
			int anchoEtiquetaTotal = usar80mm ? 16 : 10;
			var totalLabel = textoTotal.PadRight(anchoEtiquetaTotal);
			var totalValue = total.ToString("0.00");
			// Emphasis is switched on here and stays on through the change or tip lines below
			// until it is turned off after them. Only the enlarged size is reset straight after
			// the total.
			sb.Append("\x1B" + "E" + "\x01");
			string esc_tam_total = "\x1B" + "!" + "\x30";
			sb.Append(esc_tam_total);
			sb.AppendLine(totalLabel + totalValue);
			sb.Append("\x1B" + "!" + (char)0);

			// Cash payments with a non-zero amount handed over show the amount tendered and the
			// change. Intercambio payments show the tip only when it is present and non-zero.
			if (factura?.TipoCobro == (short)TiposCobro.Efectivo && factura.Entregado != 0)
			{
				sb.AppendLine("Entrega:".PadRight(anchoEtiquetaTotal) + $"{factura.Entregado:0.00}");
				sb.AppendLine("Cambio:".PadRight(anchoEtiquetaTotal) + $"{factura.CambioFactura:0.00}");
			}
			else if (factura?.TipoCobro == (short)TiposCobro.Intercambio && factura.Propina != null && factura.Propina != 0)
			{
				sb.AppendLine("Propina:".PadRight(anchoEtiquetaTotal) + $"{factura.Propina:0.00}");
			}
			sb.Append("\x1B" + "E" + (char)0);

			sb.AppendLine();

			// Groups the printed lines by tax code and sums their rounded amounts. Codes not found
			// in the tax list, or with a 0 rate, are left out of the breakdown. The tax share of
			// each group comes from the shared helper, using the configured breakdown type, and
			// the base is what remains.
			var desgloseIva = pedidos
				.GroupBy(p => p.TipoIVA)
				.Select(g =>
				{
					var imp = impuestos.FirstOrDefault(i => i.CodImpuesto == g.Key);
					if (imp == null || imp.Impuesto == 0) return null;
					double totalLinea = g.Sum(p => Math.Round(p.ImporteLinea, 2));
					double cuotaIva = FuncionesComunesHelper.CalcularImporteIVA(totalLinea, g.Key, [.. impuestos], tipoDesglose);
					double baseReal = totalLinea - cuotaIva;
					return new { Tipo = imp.Impuesto, Base = baseReal, IVA = cuotaIva };
				})
				.Where(x => x != null)
				.ToList();
			if (desgloseIva.Any())
			{
				// On 80 mm each breakdown line uses the configured tax description and is centred.
				// On 58 mm the right-aligned layout is used, which prints the literal word "IVA".
				if (usar80mm)
				{
					sb.AppendLine(CentrarTexto("DESGLOSE IVA", ancho));
					foreach (var d in desgloseIva)
					{
						string linea = $"{d!.Tipo:0.00}% {descImpuesto} sobre {d.Base:0.00}   {d.IVA:0.00}";
						if (linea.Length > ancho) linea = linea.Substring(0, ancho);
						sb.AppendLine(CentrarTexto(linea, ancho));
					}
					sb.AppendLine();
				}
				else
				{
					sb.AppendLine(CentrarTexto("DESGLOSE IVA", ancho));
					foreach (var d in desgloseIva)
						AppendDesgloseIva58mm(sb, ancho, d!.Tipo, d.Base, d.IVA);
					sb.AppendLine();
				}
			}
			// The per-diner line is only printed for a whole table with more than one cover. For
			// example, a total of 45.00 with 3 covers prints 15.00.
			if (!esDivision && comensales > 1)
			{
				string l = $"*** Total por comensal: {total / comensales:0.00} ***";
				if (l.Length > ancho) l = l.Substring(0, ancho);
				sb.AppendLine(CentrarTexto(l, ancho));
				sb.AppendLine();
			}

			// Reads the footer lines Pie1 to Pie12 the same way as the header. A footer containing
			// "Le ha atendido" in any letter case is followed by the current waiter's name, when
			// that name is not blank.
			for (int i = 1; i <= 12; i++)
			{
				var prop = $"Pie{i}";
				var valProp = tipoCab.GetProperty(prop)?.GetValue(cab) as string;
				if (!string.IsNullOrWhiteSpace(valProp))
				{
					var texto = valProp.Trim();
					if (texto.Length > ancho) texto = texto.Substring(0, ancho);
					sb.AppendLine(CentrarTexto(texto, ancho));
					if (texto.Contains("Le ha atendido", StringComparison.OrdinalIgnoreCase))
					{
						var nomCamarero = _estadoGlobal.CamareroActual?.Nombre?.Trim() ?? "";
						if (!string.IsNullOrWhiteSpace(nomCamarero))
						{
							var lineaNom = nomCamarero.Length > ancho ? nomCamarero.Substring(0, ancho) : nomCamarero;
							sb.AppendLine(CentrarTexto(lineaNom, ancho));
						}
					}
				}
			}

			sb.AppendLine();
			return sb.ToString();
		}

		private void AlinearTexto(StringBuilder sb, bool usar80mm, bool centrar) { }

		/// <summary>
		/// Centres by padding only on the left; no trailing spaces are added. Text at or above the
		/// width is cut instead, and blank input gives an empty line. For example, "FACTURA" at
		/// width 32 gets (32 - 7) / 2 = 12 leading spaces.
		/// </summary>
		private string CentrarTexto(string texto, int ancho)
		{
			if (string.IsNullOrWhiteSpace(texto)) return string.Empty;
			var t = texto.Trim();
			if (t.Length >= ancho) return t.Substring(0, ancho);
			int espacios = (ancho - t.Length) / 2;
			return new string(' ', espacios) + t;
		}

		/// <summary>Filtra líneas de pedidos para impresión: oculta líneas con TipMenu == 2
		/// y CodigoMenuPadre distinto de cero.</summary>
		private static List<PedidoDTO> FiltrarPedidosParaImpresion(List<PedidoDTO> pedidos)
		{
			// An empty list is returned as the same instance; otherwise a new filtered list is
			// built.
			if (pedidos.Count == 0) return pedidos;
			return pedidos.Where(p => !(p.TipMenu == 2 && p.CodigoMenuPadre != 0)).ToList();
		}

		/// <summary>
		/// Builds a bill that is not an invoice, with the same layout as GenerarFacturaAsync. It
		/// always reads the table's stored orders and never treats the table as a split. It prints
		/// no QR, no invoice prefix, no payment lines and no per-diner total, and it ends with a
		/// no-fiscal-value notice.
		/// </summary>
		public async Task<string> GenerarProformaAsync(int nrMesa, LocalyTpvDTO localyTpv, bool usar80mm = false)
		{
			int ancho = usar80mm ? Ancho80mm : Ancho58mm;
			var sb = new StringBuilder();
			var resPedidos = await _pedidoServicio.ObtenerPedidosPorMesaAsync(nrMesa, localyTpv.Local);
			var pedidos = resPedidos.Valor ?? [];
			pedidos = FiltrarPedidosParaImpresion(pedidos);
			var mesas = await _mesaServicio.ObtenerMesasAsync(localyTpv, false);
			var mesa = mesas.Valor?.FirstOrDefault(m => m.NrMesa == nrMesa);
			string mesaParaImprimir = ObtenerTextoMesaParaImpresion(nrMesa, mesa?.Etiqueta, false);
			var resCliente = await _mesaServicio.ObtenerClienteMesaAsync(nrMesa, localyTpv.Local);
			double codigoCliente = resCliente.Valor;
			var cliente = _estadoGlobal.Clientes.FirstOrDefault(c => c.Cliente == codigoCliente);
			var impuestos = _estadoGlobal.Impuestos;
			string tipoDesglose = _estadoGlobal.Configuracion.TipoDesglose;
			string descImpuesto = _estadoGlobal.Configuracion.DescripcionImpuesto;
			double total = 0, bruto = 0, descuentoTotal = 0, sumaCuotasIva = 0, baseTotal = 0;
			DateTime now = DateTime.Now;
			int anchoG = AnchoLineaSeparador(ancho);

			var tipoCab = typeof(CabeceraPieFacturaDTO);
			var cab = _estadoGlobal.CabeceraPieFactura;
			for (int i = 1; i <= 5; i++)
			{
				var prop = $"Cabecera{i}";
				var valProp = tipoCab.GetProperty(prop)?.GetValue(cab) as string;
				if (!string.IsNullOrWhiteSpace(valProp))
				{
					var texto = valProp.Trim();
					if (texto.Length > ancho) texto = texto.Substring(0, ancho);
					sb.AppendLine(CentrarTexto(texto, ancho));
				}
			}
			sb.AppendLine();

			if (cliente != null && (!string.IsNullOrWhiteSpace(cliente.Nombre)
				|| !string.IsNullOrWhiteSpace(cliente.Domicilio)
				|| !string.IsNullOrWhiteSpace(cliente.Dni)
				|| !string.IsNullOrWhiteSpace(cliente.Poblacion)
				|| !string.IsNullOrWhiteSpace(cliente.Provincia)
				|| cliente.CodPostal > 0
				|| !string.IsNullOrWhiteSpace(cliente.Telefono)))
			{
				ForzarModoNormal(sb);
				string l = new string('=', anchoG);
				sb.AppendLine(l);
				void AddCli(string? t) { if (!string.IsNullOrWhiteSpace(t)) { var x = t.Trim(); if (x.Length > ancho) x = x.Substring(0, ancho); sb.AppendLine(x); } }
				AddCli(cliente.Nombre);
				AddCli(cliente.Domicilio);
				if (!string.IsNullOrWhiteSpace(cliente.Dni)) sb.AppendLine($"NIF: {cliente.Dni}");
				if (!string.IsNullOrWhiteSpace(cliente.Poblacion) || cliente.CodPostal > 0) { var x = $"{cliente.CodPostal} {cliente.Poblacion}".Trim(); if (x.Length > ancho) x = x.Substring(0, ancho); sb.AppendLine(x); }
				AddCli(cliente.Provincia);
				if (!string.IsNullOrWhiteSpace(cliente.Telefono)) sb.AppendLine($"Tlf: {cliente.Telefono}");
				sb.AppendLine(l);
				sb.AppendLine();
			}

			string tipoDoc = "FACTURA PROFORMA";
			if (tipoDoc.Length > ancho) tipoDoc = tipoDoc.Substring(0, ancho);
			if (usar80mm)
			{
				string escTamProf = "\x1B!" + (char)0x30;
				sb.Append("\x1B" + "E" + "\x01");
				sb.Append(escTamProf);
				sb.Append("\x1B" + "a" + (char)1);
				sb.AppendLine(tipoDoc);
				sb.Append("\x1B" + "!" + (char)0);
				sb.Append("\x1B" + "E" + (char)0);
				sb.Append("\x1B" + "a" + (char)0);
			}
			else
			{
				sb.Append("\x1B" + "E" + "\x01");
				sb.AppendLine(CentrarTexto(tipoDoc, ancho));
				sb.Append("\x1B" + "E" + (char)0);
			}
			sb.AppendLine();
			string cA = "CA: " + _estadoGlobal.CamareroActual.Cajero;
			string f = now.ToString("dd-MM-yyyy");
			string h = now.ToString("HH:mm:ss");
			ForzarModoNormal(sb);
			sb.AppendLine(new string('=', anchoG));
			if (usar80mm)
			{
				// Unlike the invoice, the 80 mm first line carries no prefix, so it is only cut to
				// the full width.
				string l1 = (f.PadRight(14) + cA.PadRight(10) + h.PadRight(10));
				if (l1.Length > ancho) l1 = l1.Substring(0, ancho);
				sb.AppendLine(l1);
				string l2 = ("Mesa: " + mesaParaImprimir).PadRight(ancho / 2) + $"Cubiertos: {mesa?.Cubiertos ?? 1}";
				if (l2.Length > ancho) l2 = l2.Substring(0, ancho);
				sb.AppendLine(l2);
			}
			else
			{
				string l1 = ("Mesa: " + mesaParaImprimir).PadRight(ancho / 3) + (cA ?? "").PadRight(ancho / 3) + h;
				if (l1.Length > ancho) l1 = l1.Substring(0, ancho);
				sb.AppendLine(l1);
				// With no prefix to print, the 58 mm layout puts the date beside the covers
				// instead.
				string l2 = f.PadRight(ancho / 2) + $"Cubiertos: {mesa?.Cubiertos ?? 1}";
				if (l2.Length > ancho) l2 = l2.Substring(0, ancho);
				sb.AppendLine(l2);
			}
			sb.AppendLine(new string('=', anchoG));
			ForzarModoNormal(sb);

			bool primera = true;
			foreach (var p in pedidos)
			{
				ForzarModoNormal(sb);
				if (primera)
				{
					ForzarModoNormal(sb);
					sb.AppendLine(new string('=', anchoG));
					string hdr = "CAN. PRODUCTO"; int s58 = anchoG - hdr.Length - "IMPORTE".Length; if (s58 < 1) s58 = 1; sb.AppendLine(hdr + new string(' ', s58) + "IMPORTE");
					sb.AppendLine(new string('=', anchoG));
					primera = false;
				}
				double imp = Math.Round(p.ImporteLinea, 2);
				if (usar80mm)
				{
					int anchoDescProd = 30;
					var desc = p.Nombre.Length > anchoDescProd ? p.Nombre[..anchoDescProd] : p.Nombre;
					desc = desc.PadRight(anchoDescProd);
					int anchoImporte = ancho - (5 + anchoDescProd);
					if (anchoImporte < 8) anchoImporte = 8;
					var impStr = imp.ToString("0.00").PadLeft(anchoImporte);
					sb.AppendLine($"{p.Cantidad,4} {desc}{impStr}");
				}
				else
				{
					AppendLineaProducto58mm(sb, ancho, p.Cantidad, p.Nombre, imp);
				}
				if (p.Tipo != "S") total += imp;
				bruto += Math.Round(p.PrecioUnitario * p.Cantidad, 2);
				descuentoTotal += Math.Round(p.Descuento, 2);
				double cuotaIvaLinea = PrivoLor.Helpers.FuncionesComunesHelper.CalcularImporteIVA(imp, p.TipoIVA, [.. impuestos], tipoDesglose);
				baseTotal += imp - cuotaIvaLinea;
				sumaCuotasIva += cuotaIvaLinea;
			}
			sb.AppendLine();
			var totalLabel = "TOTAL".PadRight(usar80mm ? 16 : 10);
			var totalValue = total.ToString("0.00");

			sb.Append("\x1B" + "E" + "\x01");
			sb.Append("\x1B" + "!" + (char)0x30);
			sb.AppendLine(totalLabel + totalValue);
			sb.Append("\x1B" + "!" + (char)0);
			sb.Append("\x1B" + "E" + (char)0);
			sb.AppendLine();

			var desgloseIva = pedidos
				.GroupBy(p => p.TipoIVA)
				.Select(g =>
				{
					var imp = impuestos.FirstOrDefault(i => i.CodImpuesto == g.Key);
					if (imp == null || imp.Impuesto == 0) return null;
					double totalLinea = g.Sum(p => Math.Round(p.ImporteLinea, 2));
					double cuotaIva = FuncionesComunesHelper.CalcularImporteIVA(totalLinea, g.Key, [.. impuestos], tipoDesglose);
					double baseReal = totalLinea - cuotaIva;
					return new { Tipo = imp.Impuesto, Base = baseReal, IVA = cuotaIva };
				})
				.Where(x => x != null)
				.ToList();
			// The pro-forma always uses the centred breakdown with the configured tax description,
			// on both paper widths.
			if (desgloseIva.Any())
			{
				sb.AppendLine(CentrarTexto("DESGLOSE IVA", ancho));
				foreach (var d in desgloseIva)
				{
					string linea = $"{d!.Tipo:0.00}% {descImpuesto} sobre {d.Base:0.00}   {d.IVA:0.00}";
					if (linea.Length > ancho) linea = linea.Substring(0, ancho);
					sb.AppendLine(CentrarTexto(linea, ancho));
				}
				sb.AppendLine();
			}
			for (int i = 1; i <= 12; i++)
			{
				var prop = $"Pie{i}";
				var valProp = tipoCab.GetProperty(prop)?.GetValue(cab) as string;
				if (!string.IsNullOrWhiteSpace(valProp))
				{
					var texto = valProp.Trim();
					if (texto.Length > ancho) texto = texto.Substring(0, ancho);
					sb.AppendLine(CentrarTexto(texto, ancho));
					if (texto.Contains("Le ha atendido", StringComparison.OrdinalIgnoreCase))
					{
						var nomCamarero = _estadoGlobal.CamareroActual?.Nombre?.Trim() ?? "";
						if (!string.IsNullOrWhiteSpace(nomCamarero))
						{
							var lineaNom = nomCamarero.Length > ancho ? nomCamarero.Substring(0, ancho) : nomCamarero;
							sb.AppendLine(CentrarTexto(lineaNom, ancho));
						}
					}
				}
			}
			sb.AppendLine(CentrarTexto("Documento sin valor fiscal", ancho));
			sb.AppendLine();
			return sb.ToString();
		}

		/// <summary>
		/// Genera el comando ESC/POS para imprimir un QR (usa GS ( k). Compatible con la mayoría de impresoras térmicas modernas.
		/// </summary>
		/// <param name="contenido">Texto o URL a codificar en el QR.</param>
		/// <param name="tamanoModulo">Tamaño del módulo (1-16, típico 3-8).</param>
		/// <param name="nivelCorreccion">Nivel de corrección de errores: "L", "M", "Q", "H".</param>
		/// <returns>Secuencia de bytes ESC/POS para imprimir el QR.</returns>
		public string GenerarQrEscPos(string contenido, int tamanoModulo = 6, string nivelCorreccion = "L")
		{
			// Builds a stand-alone QR command string using the chosen module size and
			// error-correction level.
			var sb = new StringBuilder();
			// Helper para añadir bytes como caracteres (cada byte un char 0x00–0xFF)
			void AppendBytes(byte[] bytes) { foreach (var b in bytes) sb.Append((char)b); }

			// 1. Seleccionar modelo 2 (tamaño estándar)
			AppendBytes([0x1D, 0x28, 0x6B, 0x04, 0x00, 0x31, 0x41, 0x32, 0x00]);
			// 2. Establecer tamaño del módulo
			AppendBytes([0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x43, (byte)tamanoModulo]);
			// 3. Corrección de errores
			byte correccion;
			// Any level other than "M", "Q" or "H", including "L" or an unexpected string, falls
			// to the default byte.
			switch (nivelCorreccion)
			{
				case "M": correccion = 0x31; break;
				case "Q": correccion = 0x32; break;
				case "H": correccion = 0x33; break;
				default: correccion = 0x30; break;
			}
			AppendBytes([0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x45, correccion]);
			// 4. Guardar datos en símbolo: usar bytes raw (contenido puede ser ASCII/latin-1)
			var dataBytes = System.Text.Encoding.ASCII.GetBytes(contenido);
			// The stored-data length counts the content plus the three function bytes that follow
			// pL and pH, split low byte first. For example, 100 bytes gives 103 (pL 103, pH 0),
			// and 300 bytes gives 303 (pL 47, pH 1).
			int largo = dataBytes.Length + 3;
			byte pL = (byte)(largo & 0xFF);
			byte pH = (byte)((largo >> 8) & 0xFF);
			AppendBytes([0x1D, 0x28, 0x6B, pL, pH, 0x31, 0x50, 0x30]);
			foreach (var b in dataBytes) sb.Append((char)b);
			// 5. Imprimir símbolo
			AppendBytes([0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x51, 0x30]);

			return sb.ToString();
		}

		/// <summary>
		/// Añade un QR centrado para VERIFACTU: comando de alineación ESC a 1 (80mm) o ESC a 0 + POS centrado (58mm), comandos QR GS ( k, texto VERIFACTU centrado y restablecimiento a alineación a la izquierda.
		/// </summary>
		/// <param name="sb">Buffer donde se añaden los comandos.</param>
		/// <param name="qrData">Contenido a codificar en el QR.</param>
		/// <param name="usar80mm">True para impresora de 80 mm (ESC a 1), false para 58 mm (ESC a 0).</param>
		private void AgregarQrEscPosCentrado(StringBuilder sb, string qrData, bool usar80mm)
		{
			// Añade bytes raw al buffer (cada byte un char 0x00–0xFF)
			void AppendBytes(byte[] bytes) { foreach (var b in bytes) sb.Append((char)b); }

			// Blank data adds nothing, so the caller's buffer is left untouched.
			if (string.IsNullOrWhiteSpace(qrData))
				return;

			// The module size is larger on 80 mm (6) than on 58 mm (4).
			byte qrSize = (byte)(usar80mm ? 6 : 4);

			// 1. Centrar el QR
			if (usar80mm)
			{
				sb.Append("\x1B" + "a" + "\x01"); // ESC a 1 = alineación centrada
			}
			else
			{
				sb.Append("\x1B" + "a" + (char)0x00); // ESC a 0 = alineación izquierda (POS)
				char posLo = (char)(80);  // 80 dots (ancho útil 58mm)
				char posHi = (char)(0);
				sb.Append("\x1B" + "$" + posLo + posHi); // ESC $ establecer posición horizontal (POS, modo POS)
			}
			// 2. Modelo 2
			AppendBytes([0x1D, 0x28, 0x6B, 0x04, 0x00, 0x31, 0x41, 0x32, 0x00]); // 1D 28 6B 04 00 31 41 32 00
			// 3. Tamaño módulo
			AppendBytes([0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x43, qrSize]);
			// 4. Nivel corrección M
			AppendBytes([0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x45, 0x31]); // 1D 28 6B 03 00 31 45 31
			// 5. Guardar datos
			var dataBytes = System.Text.Encoding.ASCII.GetBytes(qrData);
			int largo = dataBytes.Length + 3;
			byte pL = (byte)(largo & 0xFF);
			byte pH = (byte)((largo >> 8) & 0xFF);
			AppendBytes([0x1D, 0x28, 0x6B, pL, pH, 0x31, 0x50, 0x30]);
			foreach (var b in dataBytes) sb.Append((char)b);
			// 6. Imprimir
			AppendBytes([0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x51, 0x30]); // 1D 28 6B 03 00 31 51 30
			// The line break after the print command is what makes the printer output the symbol
			// before the text that follows.
			sb.AppendLine();

			// 7. Texto centrado después del QR
			// Restablecer la posición horizontal POS a 0 (ESC $ 00 00) antes de escribir el texto.
			sb.Append("\x1B" + "$" + (char)0x00 + (char)0x00); // ESC $ 0 0 -> posición absoluta 0

			if (usar80mm)
			{
				// Para 80 mm la alineación centrada sigue activa (ESC a 1)
				sb.AppendLine("VERIFACTU");
			}
			else
			{
				// Para 58 mm forzamos el centrado con ESC a 1 solo para el texto del QR.
				sb.Append("\x1B" + "a" + "\x01"); // ESC a 1 = centrado
				sb.AppendLine("VERIFACTU");
				sb.Append("\x1B" + "a" + (char)0x00); // ESC a 0 = alineación izquierda
			}

			// 8. Restablecer modo normal y alineación por defecto (izquierda)
			sb.AppendLine();
			// Leaves the buffer in normal mode at position 0, so whatever the caller appends next
			// starts at the left margin.
			ForzarModoNormal(sb);
			sb.Append("\x1B" + "$" + (char)0x00 + (char)0x00); // vuelta a POS 0
		}

		/// <summary>
		/// Construye el texto con el formato Dojo para imprimir por ESC/POS (texto plano).
		/// </summary>
		public string GenerarRecibosDojo(string reciboCliente, string reciboComercio, bool usar80mm)
		{
			// Each receipt section is printed only if its text is not blank. Its lines are split
			// on CRLF or LF and cut to the paper width, between dash rules of the full width.
			int ancho = usar80mm ? Ancho80mm : Ancho58mm;
			var sb = new StringBuilder();

			if (!string.IsNullOrWhiteSpace(reciboCliente))
			{
				sb.AppendLine(CentrarTexto("RECIBO CLIENTE", ancho));
				sb.AppendLine(new string('-', ancho));
				foreach (var linea in reciboCliente.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
				{
					var l = linea.Length > ancho ? linea.Substring(0, ancho) : linea;
					sb.AppendLine(l);
				}
				sb.AppendLine(new string('-', ancho));
				sb.AppendLine();
			}

			if (!string.IsNullOrWhiteSpace(reciboComercio))
			{
				sb.AppendLine(CentrarTexto("RECIBO COMERCIO", ancho));
				sb.AppendLine(new string('-', ancho));
				foreach (var linea in reciboComercio.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
				{
					var l = linea.Length > ancho ? linea.Substring(0, ancho) : linea;
					sb.AppendLine(l);
				}
				sb.AppendLine(new string('-', ancho));
				sb.AppendLine();
			}

			// Salto para que el corte no deje el texto bajo la cuchilla
			sb.AppendLine();
			sb.AppendLine();
			sb.AppendLine();

			return sb.ToString();
		}

		/// <summary>
		/// Construye el texto del recibo (VENTA o DEVOLUCION) desde el Intent de Dojo.
		/// </summary>
		public string GenerarReciboPlanoDesdeIntent(Android.Content.Intent data, bool esDevolucion)
		{
			// Reads the card details from extras with the com.dojo.extra prefix; any missing
			// string prints as empty.
			string cardLabel = data.GetStringExtra("com.dojo.extra.CARD_APPLICATION_LABEL") ?? "";
			string cardAid = data.GetStringExtra("com.dojo.extra.CARD_APPLICATION_ID") ?? "";
			string authCode = data.GetStringExtra("com.dojo.extra.AUTH_CODE") ?? "";
			string paymentMethod = data.GetStringExtra("com.dojo.extra.PAYMENT_METHOD") ?? "";
			string cvm = data.GetStringExtra("com.dojo.extra.CARDHOLDER_VERIFICATION_METHOD") ?? "";
			string pan = data.GetStringExtra("com.dojo.extra.PAN") ?? "";
			string terminalId = data.GetStringExtra("com.dojo.extra.TERMINAL_ID") ?? "";
			string merchantId = data.GetStringExtra("com.dojo.extra.MERCHANT_ID") ?? "";

			string operation = esDevolucion ? "DEVOLUCION" : "VENTA";
			// The amounts arrive as integer cents and default to 0 when absent. For example, a
			// base of 1250 and a tip of 200 print as Importe 12.50, Propina 2.00 and Total 14.50.
			int baseAmountCents = data.GetIntExtra("com.dojo.extra.BASE_AMOUNT", 0);
			int gratuityCents = data.GetIntExtra("com.dojo.extra.GRATUITY_AMOUNT", 0);
			double baseAmount = baseAmountCents / 100.0;
			double gratuity = gratuityCents / 100.0;
			double total = baseAmount + gratuity;

			var sb = new StringBuilder();
			string dateStr = DateTime.Now.ToString("yyyy/MM/dd HH:mm");
			sb.AppendLine($"<MID: {merchantId}>");
			sb.AppendLine($"<TID: {terminalId}>");
			sb.AppendLine();
			sb.AppendLine(cardLabel);
			sb.AppendLine("Nr. Tarjeta:");
			sb.AppendLine("PAN de tarjeta: " + pan);
			sb.AppendLine("AID: " + cardAid);
			sb.AppendLine();
			sb.AppendLine(operation);
			sb.AppendLine();
			sb.AppendLine($"Importe: {baseAmount:0.00}€");
			// The tip line appears only for a positive tip, while the total is always printed.
			if (gratuity > 0)
				sb.AppendLine($"Propina: {gratuity:0.00}€");
			sb.AppendLine($"Total: {total:0.00}€");
			sb.AppendLine();
			sb.AppendLine("APROBADA");
			sb.AppendLine();
			sb.AppendLine($"Fecha y hora: {dateStr}");
			sb.AppendLine($"Codigo de autentif: {authCode}");
			sb.AppendLine($"Metodo de Pago: {paymentMethod}");
			sb.AppendLine($"Metodo de Verificacion: {cvm}");

			return sb.ToString();
		}

		/// <summary>
		/// Construye el texto del recibo para el comercio (formato corto) desde el Intent de Dojo.
		/// </summary>
		public string GenerarReciboComercioDesdeIntent(Android.Content.Intent data)
		{
			// This merchant version reads its extras under the com.dojo.pos prefix, and reads the
			// amounts as doubles in cents, so 1250 gives 12.50. Missing values default to empty
			// text or 0.
			string cardLabel = data.GetStringExtra("com.dojo.pos.CARD_APPLICATION_LABEL") ?? "";
			string cardAid = data.GetStringExtra("com.dojo.pos.CARD_APPLICATION_ID") ?? "";
			string authCode = data.GetStringExtra("com.dojo.pos.AUTH_CODE") ?? "";
			string paymentMethod = data.GetStringExtra("com.dojo.pos.PAYMENT_METHOD") ?? "";
			string cvm = data.GetStringExtra("com.dojo.pos.CARDHOLDER_VERIFICATION_METHOD") ?? "";
			double baseAmount = data.GetDoubleExtra("com.dojo.pos.BASE_AMOUNT", 0d) / 100.0;
			double gratuity = data.GetDoubleExtra("com.dojo.pos.GRATUITY_AMOUNT", 0d) / 100.0;
			double total = baseAmount + gratuity;

			// Uses fixed CRLF line endings and a four-space indent without truncation. The tip
			// line is printed even when the tip is 0.00.
			return $"    TARJETA: {cardLabel}\r\n" +
				"    AID: " + cardAid + "\r\n\r\n" +
				"    VENTA\r\n\r\n" +
				$"    Importe:           {baseAmount:0.00} €\r\n" +
				$"    Propina:           {gratuity:0.00} €\r\n" +
				$"    ------------------------------\r\n" +
				$"    TOTAL:             {total:0.00} €\r\n\r\n" +
				"    APROBADA\r\n\r\n" +
				"    Código Autorización: " + authCode + "\r\n" +
				"    Fecha y hora:        " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n" +
				"    Método de Pago:      " + paymentMethod + "\r\n" +
				"    Verificación:        " + cvm;
		}

		/// <summary>
		/// Sets left alignment, the ESC ! mode to 0 and emphasis off, so styles set earlier cannot
		/// carry into the next block.
		/// </summary>
		private void ForzarModoNormal(StringBuilder sb)
		{
			sb.Append("\x1B" + "a" + (char)0x00);
			sb.Append("\x1B" + "!" + (char)0x00);
			sb.Append("\x1B" + "E" + (char)0x00);
		}

		private int CalcularColumnaImporte58mm(int ancho)
		{
			int anchoSep = AnchoLineaSeparador(ancho);
			int hueco = anchoSep - "CAN. PRODUCTO".Length - "IMPORTE".Length;
			if (hueco < 1) hueco = 1;
			int columnaImporte = "CAN. PRODUCTO".Length + hueco;
			if (columnaImporte < 0) columnaImporte = 0;
			if (columnaImporte > ancho - 1) columnaImporte = Math.Max(0, ancho - "IMPORTE".Length);
			return columnaImporte;
		}

		/// <summary>
		/// Writes the quantity and name on one line, with whole quantities shown without decimals
		/// (2.0 prints as "2"). The second line holds "Importe:" and the amount in bold at the
		/// right edge.
		/// </summary>
		private void AppendLineaProducto58mm(StringBuilder sb, int ancho, double cantidad, string nombre, double importe)
		{
			string pref = (cantidad % 1 == 0 ? ((int)cantidad).ToString() : cantidad.ToString("0.##")) + " ";
			string nom = (nombre ?? "").Trim();
			// The name gets whatever width the quantity prefix leaves. For example, "12 " leaves
			// 29 of 32 characters.
			int anchoNom = Math.Max(0, ancho - pref.Length);
			if (nom.Length > anchoNom) nom = nom.Substring(0, anchoNom);
			string linea1 = pref + nom;
			if (linea1.Length > ancho) linea1 = linea1.Substring(0, ancho);
			sb.AppendLine(linea1);
			string lbl = "Importe:";
			// Any '.' in the formatted amount becomes ',', so 12.5 prints as "12,50".
			string num = importe.ToString("0.00").Replace('.', ',');
			sb.Append(lbl);
			int columnaFin = ancho - num.Length;
			// If the amount would start at or before the label's end, plain space padding is used
			// instead of absolute positioning. At width 32 this happens only for amounts of 23 or
			// more characters.
			if (columnaFin <= lbl.Length + 1)
			{
				int huecoLbl = Math.Max(1, ancho - lbl.Length - num.Length);
				sb.Append(new string(' ', huecoLbl));
				NegritaOn(sb);
				sb.Append(num);
				NegritaOff(sb);
				sb.AppendLine();
				return;
			}
			// For "12,50" at width 32 the amount starts at column 27, so it ends at the margin.
			// The position is reset to 0 afterwards so the next line starts at the left.
			SetColAbs58(sb, columnaFin);
			NegritaOn(sb);
			sb.Append(num);
			NegritaOff(sb);
			sb.AppendLine();
			sb.Append("\x1B" + "$" + (char)0x00 + (char)0x00);
		}

		private void NegritaOn(StringBuilder sb) { sb.Append("\x1B" + "E" + (char)1); }
		private void NegritaOff(StringBuilder sb) { sb.Append("\x1B" + "E" + (char)0); }
		/// <summary>
		/// Negative columns are clamped to 0. The column is multiplied by 12 and sent low byte
		/// first; for example, column 27 gives 324, sent as nL 68 and nH 1.
		/// </summary>
		private void SetColAbs58(StringBuilder sb, int col) {
			if (col < 0) col = 0;
			int dots = col * 12;
			byte nL = (byte)(dots & 0xFF), nH = (byte)((dots >> 8) & 0xFF);
			sb.Append("\x1B" + "$"); sb.Append((char)nL); sb.Append((char)nH);
		}

		// Línea desglose IVA 58mm: un espacio entre descripción y cuota; cuota al margen derecho.
		private void AppendDesgloseIva58mm(StringBuilder sb, int ancho, double tipoPct, double baseImp, double ivaImp)
		{
			// For example, 21% on a base of 100 with 21 of tax at width 32 gives "21,00% IVA sobre
			// 100,00" (23 characters), 4 spaces, then "21,00", filling exactly 32. A longer
			// description is cut to leave room for the amount and one space.
			string pct = tipoPct.ToString("0.00").Replace('.', ',') + "%";
			string baseStr = baseImp.ToString("0.00").Replace('.', ',');
			string ivaStr = ivaImp.ToString("0.00").Replace('.', ',');
			string medio = pct + " IVA sobre " + baseStr;
			int maxMedio = Math.Max(0, ancho - ivaStr.Length - 1);
			if (medio.Length > maxMedio) medio = medio.Substring(0, maxMedio);
			sb.Append(medio);
			int relleno = Math.Max(1, ancho - medio.Length - ivaStr.Length);
			sb.Append(new string(' ', relleno));
			sb.AppendLine(ivaStr);
		}

		/// <summary>
		/// Texto de mesa para documentos (factura, tique, QR). Si existe etiqueta y está activa la opción, se usa en lugar del número (División → 0).
		/// </summary>
		private string ObtenerTextoMesaParaImpresion(int nrMesa, string? etiquetaMesa, bool esDivision)
		{
			// The table label is used only when the configuration option is on and the label is
			// not blank. Otherwise the number is zero-padded to three digits: table 7 prints
			// "007", and a split prints "000".
			if (_estadoGlobal.Configuracion.EstaActivo("ImprimirEtiquetaEnLugarDeNroMesaCuandoExista") && !string.IsNullOrWhiteSpace(etiquetaMesa))
				return etiquetaMesa.Trim();
			int nr = esDivision ? 0 : nrMesa;
			return nr.ToString("000");
		}
	}
}
