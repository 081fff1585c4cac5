// Stand-in for the game's Characters.Projectiles types: only what the plugin names; plain bodies.
using Characters.Operations;
using Characters.Projectiles.Movements;
using UnityEngine;

namespace Characters.Projectiles
{
    public partial interface IProjectile { }

    public partial class Projectile : MonoBehaviour, IProjectile
    {
        public partial class CollisionDetector
        {
            public LayerMask _terrainLayer;
            public Collider2D _collider;
        }

        public HitInfo _hitInfo = new HitInfo(Damage.AttackType.Projectile);
        public Movement _movement;
        public CollisionDetector _collisionDetector = new CollisionDetector();
        public bool _despawnOnTerrainHit = true;
        public Character _owner;
        public float baseDamage;
        public Vector2 _direction = Vector2.right;
        public bool despawned;

        public Character owner => _owner;
        public Movement movement => _movement;

        public Vector2 direction
        {
            get => _movement != null ? _movement.directionVector : _direction;
            set { _direction = value; if (_movement != null) _movement.directionVector = value; }
        }

        public void Fire(Character owner, float attackDamage, float direction)
        {
            _owner = owner;
            baseDamage = attackDamage;
            despawned = false;
            if (_movement != null) _movement.Initialize(this, direction);
            else _direction = new Vector2(Mathf.Cos(direction * Mathf.Deg2Rad), Mathf.Sin(direction * Mathf.Deg2Rad));
        }

        public void Despawn() { despawned = true; }
    }
}

namespace Characters.Projectiles.Movements
{
    public partial class Movement : MonoBehaviour
    {
        public IProjectile projectile;
        public float direction;
        public Vector2 directionVector;

        public virtual void Initialize(IProjectile projectile, float direction)
        {
            this.projectile = projectile;
            this.direction = direction;
            directionVector = new Vector2(Mathf.Cos(direction * Mathf.Deg2Rad), Mathf.Sin(direction * Mathf.Deg2Rad));
        }

        public virtual (Vector2 direction, float speed) GetSpeed(float time, float deltaTime) => (directionVector, 0f);
    }
}

namespace Characters.Projectiles.Enemy
{
    // The plugin names this namespace only in a using directive.
    internal static class UsingAnchor { }
}
