// Stand-in for the game's world: zones, terrain, paths, pieces (plain, for building and running the plug-in here).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZoneSystem : MonoBehaviour
{
}

public partial class Heightmap : MonoBehaviour
{
}

public partial struct Vector2i
{
}

public partial class Pathfinding : MonoBehaviour
{
}

public partial class Game : MonoBehaviour
{
}

public static partial class Utils
{
}

public partial class ZInput
{
}

public partial class WearNTear : MonoBehaviour
{
}

public partial class Vagon : MonoBehaviour
{
}

public partial class TeleportWorld : MonoBehaviour
{
}

public partial class StaticTarget : MonoBehaviour
{
}

public partial class Turret : MonoBehaviour
{
}

