// Stand-in for the Unity UI controls (Button, Toggle, InputField, Dropdown): values and events as the engine raises them.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.UI
{
	public class Selectable : MonoBehaviour
	{
		public bool interactable = true;
	}

	public class Button : Selectable
	{
		[System.Serializable]
		public class ButtonClickedEvent : UnityEvent { }

		public ButtonClickedEvent onClick = new ButtonClickedEvent ();
	}

	public class Toggle : Selectable
	{
		[System.Serializable]
		public class ToggleEvent : UnityEvent<bool> { }

		bool m_IsOn;
		public ToggleEvent onValueChanged = new ToggleEvent ();
		// Switching a toggle of a group on switches the group's others off.
		public ToggleGroup group;

		public bool isOn {
			get { return m_IsOn; }
			set {
				if (m_IsOn == value) return;
				m_IsOn = value;
				if (value && group != null)
					foreach (Toggle t in group.toggles)
						if (t != this) t.isOn = false;
				onValueChanged.Invoke (m_IsOn);
			}
		}
	}

	public class ToggleGroup : MonoBehaviour
	{
		public Toggle[] toggles = new Toggle[0];
	}

	public class InputField : Selectable
	{
		[System.Serializable]
		public class OnChangeEvent : UnityEvent<string> { }

		string m_Text = "";
		public OnChangeEvent onValueChanged = new OnChangeEvent ();
		// The child Text that shows what is typed.
		public Text textComponent;

		public string text {
			get { return m_Text; }
			set {
				// The text is taken with no character limit or content type check, both of which
				// Unity's InputField applies.
				if (value == null) value = "";
				if (m_Text == value) return;
				m_Text = value;
				if (textComponent != null) textComponent.text = m_Text;
				onValueChanged.Invoke (m_Text);
			}
		}
	}

	public class Dropdown : Selectable
	{
		[System.Serializable]
		public class OptionData
		{
			public string text;
			public OptionData (string text) { this.text = text; }
		}

		[System.Serializable]
		public class DropdownEvent : UnityEvent<int> { }

		int m_Value;
		public List<OptionData> options = new List<OptionData> ();
		public DropdownEvent onValueChanged = new DropdownEvent ();

		public int value {
			get { return m_Value; }
			set {
				if (value == m_Value || options.Count == 0) return;
				m_Value = Mathf.Clamp (value, 0, options.Count - 1);
				onValueChanged.Invoke (m_Value);
			}
		}
	}
}
