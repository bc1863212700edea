/*
 * Declares a single parameterless FixRichText operation for implementers to provide.
 */
namespace Telrovik.DataMigrationLayer.TableMigrators
{
	internal interface IFixesRichText
	{
		void FixRichText();
	}
}
