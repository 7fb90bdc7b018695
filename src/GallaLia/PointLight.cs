using UnityEngine;

namespace GallaLia  {
public class PointLight: BaseLight {
	
}

} // End namespace
