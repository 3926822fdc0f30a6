// Stand-in for another mod's melee weapon (LCGoldScrapMod): a glove whose extended punch hits the
// enemy that its raycast reached, once.
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class GoldenGloveScript : GrabbableObject
{
    public int punchForce = 2;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CollideWhileExtending(RaycastHit hit)
    {
        EnemyAICollisionDetect enemy = hit.transform?.GetComponent<EnemyAICollisionDetect>();
        if (enemy == null || playerHeldBy == null) return;
        enemy.mainScript.HitEnemyOnLocalClient(punchForce, Vector3.forward, playerHeldBy, true, -1);
    }
}
