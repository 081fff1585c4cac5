// Stand-in for the game's Services, Singletons and FX types (and namespace markers): only what the plugin names; plain bodies.
using UnityEngine;

namespace Singletons
{
    public partial class Singleton<T> : MonoBehaviour where T : class
    {
        private static T _instance;

        public static T Instance
        {
            get
            {
                if (_instance == null || (_instance is Object o && o == null))
                    _instance = Object.FindObjectOfType(typeof(T)) as T;
                if (_instance == null && !typeof(T).IsAbstract)
                    _instance = new GameObject(typeof(T).Name).AddComponent(typeof(T)) as T;
                return _instance;
            }
            set => _instance = value;
        }
    }
}

namespace Services
{
    public partial class Service : Singletons.Singleton<Service>
    {
        public static bool quitting;

        public Level.LevelManager levelManager;

        private void Awake()
        {
            if (levelManager == null) levelManager = gameObject.AddComponent<Level.LevelManager>();
        }
    }
}

namespace FX
{
    public partial class EffectPoolInstance : MonoBehaviour
    {
        public Characters.Character target;

        public void Stop() => gameObject.SetActive(false);
    }

    [System.Serializable]
    public partial class EffectInfo
    {
        public EffectPoolInstance effect;
        public Object animation;

        public EffectPoolInstance Spawn(Vector3 position, Characters.Character target, float extraAngle, float extraScale)
            => Create(position, target, extraScale);

        public EffectPoolInstance Spawn(Vector2 position, Characters.Character target, float extraAngle, float extraScale)
            => Create(position, target, extraScale);

        private EffectPoolInstance Create(Vector3 position, Characters.Character target, float extraScale)
        {
            EffectPoolInstance instance = effect != null
                ? (EffectPoolInstance)Object.Instantiate(effect, position, Quaternion.identity)
                : new GameObject("EffectPoolInstance").AddComponent<EffectPoolInstance>();
            instance.transform.position = position;
            instance.transform.localScale = Vector3.one * extraScale;
            instance.target = target;
            return instance;
        }
    }
}

namespace Configs { public static partial class NamespaceMarker { } }
namespace Platforms { public static partial class NamespaceMarker { } }
namespace Runnables { public static partial class NamespaceMarker { } }
namespace Runnables.AreaEffects { public static partial class NamespaceMarker { } }
namespace Scenes { public static partial class NamespaceMarker { } }
namespace Steam { public static partial class NamespaceMarker { } }
namespace Plugins.Common { public static partial class NamespaceMarker { } }
namespace Plugins.Singletons { public static partial class NamespaceMarker { } }
