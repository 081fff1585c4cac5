// Stand-in for the game's UI types (UI, UI.Pause, UI.Upgrades, UI.Hud, UI.Inventory): only what the plugin names; plain bodies.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace UI
{
    public partial class Dialogue : MonoBehaviour
    {
        public Selectable _defaultFocus;
        public bool focused;

        public virtual bool closeWithPauseKey => true;

        public void Open()
        {
            gameObject.SetActive(true);
            focused = true;
            if (_defaultFocus != null) _defaultFocus.Select();
        }

        public void Close()
        {
            focused = false;
            gameObject.SetActive(false);
        }

        public virtual void Update() { }
    }

    public partial class UIManager : MonoBehaviour
    {
        public Dialogue dialogue;
        public UI.Upgrades.Panel upgradePanel;

        public void Update()
        {
            if (dialogue == null) return;
            upgradePanel = (UI.Upgrades.Panel)dialogue;
        }
    }

    public partial class TextLocalizer : MonoBehaviour
    {
        public string key;
    }
}

namespace UI.Pause
{
    public partial class Menu : UI.Dialogue
    {
        public Panel _panel;
        public Button _settings;

        public void Awake() { }
    }

    public partial class Panel : UI.Dialogue
    {
        public enum State { Closed, Settings, Controls }

        public Menu _menu;
        public Settings _settings;
        public Controls _controls;
        private State _state;

        public State state
        {
            get => _state;
            set
            {
                _state = value;
                if (_settings != null) _settings.gameObject.SetActive(value == State.Settings);
                if (_controls != null) _controls.gameObject.SetActive(value == State.Controls);
                if (value == State.Closed && _menu != null) _menu.Open();
            }
        }

        public void Return()
        {
            if (state != State.Closed) state = State.Closed;
            else Close();
        }
    }

    public partial class Settings : MonoBehaviour
    {
        public Selection _showTimer;
        public Button _resetData;
        public Button _resetCutsceneData;

        public void Awake() { }
    }

    public partial class Controls : MonoBehaviour { }

    public partial class Selection : MonoBehaviour
    {
        public List<string> texts = new List<string>();
        public Action<int> onValueChanged;
        private int _value;

        public int value
        {
            get => _value;
            set { _value = value; onValueChanged?.Invoke(value); }
        }

        public void SetTexts(List<string> texts) => this.texts = texts;

        public void SetValueWithoutNotify(int value) => _value = value;
    }
}

namespace UI.Upgrades
{
    public partial class Panel : UI.Dialogue
    {
        public Option _current;
        public UpgradableContainer upgradableContainer;
        public List<Characters.Gear.Upgrades.UpgradeResource.Reference> upgradedList = new List<Characters.Gear.Upgrades.UpgradeResource.Reference>();

        public void Awake() { }

        public void OnEnable() { }

        public void SetFocusToDefault()
        {
            if (upgradableContainer == null) return;
            Selectable target = upgradableContainer.GetDefaultFocusTarget();
            if (target != null) target.Select();
        }

        public void UpdateUpgradedList()
        {
            upgradedList.Clear();
            foreach (UpgradeElement element in GetComponentsInChildren<UpgradeElement>(true))
                if (element.reference != null) upgradedList.Add(element.reference);
        }
    }

    public partial class Option : MonoBehaviour
    {
        public Image _remove;
        public TMPro.TMP_Text _selectText;
    }

    public partial class UpgradeElement : MonoBehaviour
    {
        public Characters.Gear.Upgrades.UpgradeResource.Reference reference;
    }

    public partial class UpgradableContainer : MonoBehaviour
    {
        public List<UpgradeElement> elements = new List<UpgradeElement>();

        public void DestroyElements()
        {
            foreach (UpgradeElement element in elements)
                if (element != null) Destroy(element.gameObject);
            elements.Clear();
        }

        public void CreateElements()
        {
            Characters.Gear.Upgrades.UpgradeShop shop = Singletons.Singleton<Characters.Gear.Upgrades.UpgradeShop>.Instance;
            if (shop == null) return;
            foreach (Characters.Gear.Upgrades.UpgradeResource.Reference reference in shop.GetRiskObjects())
            {
                GameObject go = new GameObject("UpgradeElement", typeof(RectTransform));
                go.transform.SetParent(transform, false);
                UpgradeElement element = go.AddComponent<UpgradeElement>();
                element.reference = reference;
                elements.Add(element);
            }
        }

        public Selectable GetDefaultFocusTarget()
        {
            foreach (UpgradeElement element in elements)
            {
                if (element == null) continue;
                Selectable selectable = element.GetComponent<Selectable>();
                if (selectable != null) return selectable;
            }
            return null;
        }
    }
}

namespace UI.Hud
{
    public partial class HeadupDisplay : MonoBehaviour
    {
        public Characters.Gear.Weapons.Gauges.GaugeBar _gaugeBar;
    }
}

namespace UI.Inventory
{
    public partial class WeaponOption : MonoBehaviour
    {
        public TMPro.TMP_Text _category;
        public TMPro.TMP_Text _passive;
        public Characters.Gear.Weapons.Weapon weapon;

        public void Set(Characters.Gear.Weapons.Weapon weapon)
        {
            this.weapon = weapon;
            if (weapon == null) return;
            if (_passive != null) _passive.text = GameResources.Localization.GetLocalizedString("weapon/" + weapon.name + "/desc") ?? string.Empty;
        }
    }
}

namespace UI.Adventure
{
    public static partial class NamespaceMarker { }
}
