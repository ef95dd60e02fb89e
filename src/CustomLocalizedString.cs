/*
 * Declares an empty serializable class with no fields or behaviour.
 */
using System;

namespace ELLEDEX.Loca
{
	[Serializable]
	public class CustomLocalizedString
	{
	}
}
