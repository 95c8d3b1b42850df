// Stand-in for the game's networking: ZDO store, ZNet, routed RPCs, views, packages (plain, for building and running the plug-in here).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZDO
{
}

public partial struct ZDOID
{
}

public partial class ZPackage
{
}

public partial class ZNet : MonoBehaviour
{
}

public partial class ZNetView : MonoBehaviour
{
}

public partial class ZRoutedRpc
{
}

public partial class ZRpc
{
}

public partial class ZNetPeer
{
}

public partial class ZDOMan
{
}

public partial class ZNetScene : MonoBehaviour
{
}

public static partial class ZDOVars
{
}

