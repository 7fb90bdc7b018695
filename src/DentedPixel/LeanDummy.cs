/*
 * Declares an empty class so the DentedPixel namespace still compiles.
 */
using UnityEngine;

namespace DentedPixel
{
	public class LeanDummy
	{
		//stub to make unity compile! 
	}
}
