// Stand-in for the game's screens: inventory, menu, HUD, messages, popups, console, chat, input and localization.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class InventoryGui : MonoBehaviour { }
public partial class Menu : MonoBehaviour { }
public partial class Hud : MonoBehaviour { }
public partial class MessageHud : MonoBehaviour { }
public partial class UnifiedPopup : MonoBehaviour { }
public partial class Console : Terminal { }
public partial class Terminal : MonoBehaviour { }
public partial class Chat : Terminal { }
public partial class Localization { }
public static partial class ZInput { }
public partial class PlayerController : MonoBehaviour { }
public partial class GameCamera : MonoBehaviour { }
public static partial class ZCursor { }
