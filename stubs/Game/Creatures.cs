// Stand-in for the game's creatures: characters, players, AI, taming, combat (plain, for building and running the plug-in here).
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Character : MonoBehaviour
{
}

public partial class Humanoid : Character
{
}

public partial class Player : Humanoid
{
}

public partial class BaseAI : MonoBehaviour
{
}

public partial class MonsterAI : BaseAI
{
}

public partial class AnimalAI : BaseAI
{
}

public partial class Tameable : MonoBehaviour
{
}

public partial class Procreation : MonoBehaviour
{
}

public partial class Growup : MonoBehaviour
{
}

public partial class Sadle : MonoBehaviour
{
}

public partial class HitData
{
}

public partial class Attack
{
}

public partial class Aoe : MonoBehaviour
{
}

public partial class SpawnAbility : MonoBehaviour
{
}

public partial class VisEquipment : MonoBehaviour
{
}

public partial class Skills : MonoBehaviour
{
}

