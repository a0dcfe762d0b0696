// Stand-in for the outside QlClr library: its property-bag namespace, which the program only
// imports.
using System.Collections.Generic;

namespace QlClr.PropertyBags
{
	public class PropertyBag : Dictionary<string, object>
	{
	}
}
