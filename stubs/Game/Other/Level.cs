// Stand-in for the game's Level types (and the global Chapter): only what the plugin names; plain bodies.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Chapter
{
    public enum Type { Castle, Chapter1, Chapter2, Chapter3, Chapter4, Chapter5 }
}

namespace Level
{
    public partial class LevelManager : MonoBehaviour
    {
        public Characters.Character player;
        public Action onMapLoaded;
        public global::Chapter.Type chapterType;

        public void ResetGame() => chapterType = default;

        public void ResetGame(global::Chapter.Type type) => chapterType = type;

        public Characters.Gear.Items.Item DropItem(GameResources.ItemRequest request, Vector3 position)
        {
            if (request == null || request.asset == null) return null;
            return (Characters.Gear.Items.Item)UnityEngine.Object.Instantiate(request.asset, position, Quaternion.identity);
        }
    }

    public partial class Map : MonoBehaviour
    {
        public static Map Instance { get; set; }

        public void Awake() => Instance = this;
    }

    public partial class PoolObject : MonoBehaviour
    {
        public PoolObject Spawn(Vector3 position)
        {
            PoolObject spawned = (PoolObject)UnityEngine.Object.Instantiate(this, position, Quaternion.identity);
            spawned.gameObject.SetActive(true);
            return spawned;
        }
    }

    public partial class PoolObjectContainer : MonoBehaviour
    {
        public List<PoolObject> pooled = new List<PoolObject>();

        public void Push(PoolObject poolObject)
        {
            if (poolObject == null) return;
            poolObject.gameObject.SetActive(false);
            pooled.Add(poolObject);
        }
    }

    public partial class DroppedSuperManatechPart : MonoBehaviour
    {
        public DroppedSuperManatechPart part;
        public PoolObject poolObject;
    }

    public static partial class TargetFinder
    {
        public static void FindCharacterInRange(Vector2 origin, float radius, LayerMask layerMask, List<Characters.Character> results)
        {
            results.Clear();
            foreach (Characters.Character character in UnityEngine.Object.FindObjectsOfType<Characters.Character>())
                if (((1 << character.gameObject.layer) & layerMask.value) != 0 && Vector2.Distance(origin, character.transform.position) <= radius)
                    results.Add(character);
        }
    }

    public partial class TreasureChest : MonoBehaviour
    {
        public bool activated = true;
        public bool opened;
        public Characters.Character openedBy;

        public void Awake() { }

        public void InteractWithByPressing(Characters.Character character)
        {
            if (!activated || opened) return;
            opened = true;
            openedBy = character;
        }
    }

    public partial class Prop : MonoBehaviour
    {
        public PropDestructionPhaseInfo _destructionPhase = new PropDestructionPhaseInfo();

        public void Hit(Characters.Character owner, ref Characters.Damage damage, Vector2 force)
        {
            _destructionPhase?.TakeDamage(transform.position, owner, damage.amount, force);
        }
    }

    [Serializable]
    public partial class PropDestructionPhaseInfo
    {
        public double[] phaseHealths = { 1 };
        public int phase;
        public double damageTaken;

        public bool destroyed => phase >= phaseHealths.Length;

        public void TakeDamage(Vector3 position, Characters.Character owner, double damage, Vector2 force)
        {
            damageTaken += damage;
            double spent = 0;
            phase = 0;
            while (phase < phaseHealths.Length && damageTaken >= spent + phaseHealths[phase]) spent += phaseHealths[phase++];
        }
    }
}

namespace Level.Chapter.Tower
{
    public static partial class NamespaceMarker { }
}
