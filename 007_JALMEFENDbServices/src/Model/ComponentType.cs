/*
 * Component kinds keyed by character codes; PartnerAddon equals Secondary.
 */
namespace JALMEFEN.DbServices.Model
{
	public enum ComponentType
	{
		Primary = 'P',

		Secondary = 'S',

		Customization = 'C',

		PartnerAddon = Secondary
	}
}
