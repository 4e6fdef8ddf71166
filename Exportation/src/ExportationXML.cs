/*
 * Writes the query result DataSet as XML to cheminFichier.
 */
namespace Exportation
{
	public class ExportationXML:Exportation
	{
		protected override void SauvegarderFichier()
		{
			this.objDataSet.WriteXml(cheminFichier);
		}
	}
}
