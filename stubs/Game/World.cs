// Stand-in for the game's world: biomes and heights, zones and locations, the map, environments and weather.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Heightmap : MonoBehaviour { }
public partial class WorldGenerator { }
public partial class ZoneSystem : MonoBehaviour { }
public partial class Location : MonoBehaviour { }
public partial class Minimap : MonoBehaviour { }
public partial class EnvMan : MonoBehaviour { }
public partial class EnvEntry { }
public partial class EnvSetup { }
public partial class BiomeSector { }
public partial class ParticleMist : MonoBehaviour { }
public partial class AudioMan : MonoBehaviour { }
public partial class Vector2s { }

namespace SoftReferenceableAssets
{
    public static partial class Runtime { }
}
