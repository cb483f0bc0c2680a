// Stand-in addition (gameui area) to SEMan: the status effects the HUD shows.
using System.Collections.Generic;

public partial class SEMan
{
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
}
