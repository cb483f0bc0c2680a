// Stand-in for the game's networking: packages, RPCs, peers, world objects (ZDO) and their replication.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZPackage { }
public partial class ZRpc { }
public partial class ZNet : MonoBehaviour { }
public partial class ZNetPeer { }
public partial class ZDO { }
public partial struct ZDOID { }
public partial class ZDOMan { }
public static partial class ZDOVars { }
public partial class ZNetScene : MonoBehaviour { }
public partial class ZNetView : MonoBehaviour { }
public partial class ZRoutedRpc { }

namespace Splatform
{
    public partial struct PlatformUserID { }
    public partial struct Platform { }
}
