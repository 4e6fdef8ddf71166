using System.Data;
using System.IO;
using System.Net;
using System.Text;

namespace Exportation
{
	/// <summary>
	/// Writes the result as an HTML table, a form that Excel and other spreadsheets open as .xls
	/// without any Office library.
	/// </summary>
	public class ExportationExcel:Exportation
	{
		protected override void SauvegarderFichier()
		{
			DataTable table = this.objDataSet.Tables[0];
			StringBuilder html = new StringBuilder("<html><head><meta charset=\"utf-8\"></head><body><table border=\"1\">\r\n<tr>");
			foreach (DataColumn colonne in table.Columns)
				html.Append("<th>").Append(WebUtility.HtmlEncode(colonne.ColumnName)).Append("</th>");
			html.Append("</tr>\r\n");
			foreach (DataRow ligne in table.Rows)
			{
				html.Append("<tr>");
				foreach (object valeur in ligne.ItemArray)
					html.Append("<td>").Append(WebUtility.HtmlEncode(valeur.ToString())).Append("</td>");
				html.Append("</tr>\r\n");
			}
			html.Append("</table></body></html>");
			File.WriteAllText(cheminFichier, html.ToString(), Encoding.UTF8);
		}
	}
}
