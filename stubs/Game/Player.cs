// Stand-in for the game's characters, items, inventories, gathering, containers and building pieces.
using System;
using System.Collections.Generic;
using UnityEngine;

public interface Hoverable { }
public interface Interactable { }
public partial class Character : MonoBehaviour { }
public partial class Humanoid : Character { }
public partial class Player : Humanoid { }
public partial class HitData { }
public partial class Inventory { }
public partial class ItemDrop : MonoBehaviour { }
public partial class ObjectDB : MonoBehaviour { }
public partial class StatusEffect : ScriptableObject { }
public partial class SE_Stats : StatusEffect { }
public partial class SEMan { }
public partial class Pickable : MonoBehaviour { }
public partial class TreeBase : MonoBehaviour { }
public partial class TreeLog : MonoBehaviour { }
public partial class MineRock : MonoBehaviour { }
public partial class MineRock5 : MonoBehaviour { }
public partial class Destructible : MonoBehaviour { }
public partial class DropOnDestroyed : MonoBehaviour { }
public partial class CharacterDrop : MonoBehaviour { }
public partial class DropTable { }
public partial class Container : MonoBehaviour { }
public partial class Plant : MonoBehaviour { }
public partial class Fireplace : MonoBehaviour { }
public partial class Piece : MonoBehaviour { }
public partial class WearNTear : MonoBehaviour { }
public partial class Talker : MonoBehaviour { }
