// Stand-in for the game's own enemy classes (Assembly-CSharp, global namespace): the fields and
// members the two plug-ins read, which they reflect on as fields, and nothing else.
using System.Collections.Generic;
using UnityEngine;

public class Enemy : MonoBehaviour { }

public class EnemyParent : MonoBehaviour
{
    public string enemyName;
    public string enemyNameLocalized;
    public Enemy Enemy;
}

public class EnemyHeadController : MonoBehaviour
{
    public Enemy Enemy;
    public Transform AnimationSystem;
    public Transform HairParent;
}

/// <summary>Where one eye looks: idle or tracking, its pitch (x) and yaw (y) limits and speed.</summary>
public class EnemyHeadEyeTarget : MonoBehaviour
{
    public bool Idle = true;
    public Vector2 Limit;
    public float Speed;
}

public class EnemyHeadEye : MonoBehaviour
{
    public Transform Target;
    public EnemyHeadEyeTarget EyeTarget;
}

public class EnemyHealth : MonoBehaviour
{
    public List<Material> instancedMaterials = new List<Material>();
}

public class EnemyFloater : MonoBehaviour
{
    public Enemy enemy;
    public Transform animator;
}
