/*
 * Lets a player inspect and edit the BCSSignalReceiverBase component on the same object, through
 * hover text, use-key presses and key polling. The component reference is fetched in Awake and
 * fetched again whenever it is still null before it is needed. GetHoverText records when it was
 * last called, and Update only accepts +/- duration keys shortly after that. Interact picks one
 * action by the modifier key held. The plain press opens a text prompt, and the entered name comes
 * back through SetText.
 */
using UnityEngine;

namespace DalmeRia
{
    /// <summary>
    /// Hover + click configurator for signal receivers.
    ///
    /// Controls:
    /// Hover: show signal name, default state, event state and duration.
    /// E: set receiver signal name through TextInput.
    /// Shift+E: toggle default state.
    /// Alt+E: toggle event state immediately.
    /// +/-: adjust event duration in 1 second steps.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(BCSSignalReceiverBase))]
    public class BCSSignalReceiverConfigurator : MonoBehaviour, Hoverable, Interactable, TextReceiver
    {
        public string m_name = "Signal Receiver";
        public float m_durationStep = 1f;

        private BCSSignalReceiverBase _receiver;
        /// <summary>
        /// Starts far in the past so that the duration keys stay inactive until GetHoverText has
        /// run at least once.
        /// </summary>
        private float _lastHoverTime = -1000f;

        private void Awake()
        {
            _receiver = GetComponent<BCSSignalReceiverBase>();
        }

        private void OnEnable()
        {
            if (_receiver == null)
                _receiver = GetComponent<BCSSignalReceiverBase>();
        }

        private void Update()
        {
            HandleDurationInput();
        }

        public string GetHoverName()
        {
            return m_name;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            // HandleDurationInput depends on this stamp. If the hover text is not requested again
            // within 0.25 s, the +/- keys stop working.
            _lastHoverTime = Time.time;

            if (_receiver == null)
                return m_name;

            // A null or empty name is shown as "<empty>" so that the line is never blank.
            string signal = string.IsNullOrEmpty(_receiver.GetSignalName()) ? "<empty>" : _receiver.GetSignalName();
            string active = _receiver.IsSignalActive() ? "True" : "False";
            string defaultState = _receiver.GetDefaultState() ? "True" : "False";
            string eventState = _receiver.GetEventState() ? "True" : "False";

            // The "0" format rounds the duration to whole seconds, so 2.6 is shown as "3s".
            string text =
                m_name +
                "\nSignal: " + signal +
                "\nActive: " + active +
                "\nDefault: " + defaultState +
                "\nEvent: " + eventState +
                "\nDuration: " + _receiver.GetEventDuration().ToString("0") + "s" +
                "\n[<color=yellow><b>$KEY_Use</b></color>] Set signal name" +
                "\n[<color=orange><b>Shift+$KEY_Use</b></color>] Toggle default state" +
                "\n[<color=blue><b>Alt+$KEY_Use</b></color>] Toggle event state" +
                "\n[<color=orange><b>+ / -</b></color>] Duration";

            // When no Localization instance exists, the text is returned as built, $KEY_Use tokens
            // included.
            return Localization.instance != null ? Localization.instance.Localize(text) : text;
        }

        public bool Interact(Humanoid human, bool hold, bool alt)
        {
            // A held interaction changes nothing and reports false, so only a fresh press acts.
            if (hold)
                return false;

            if (_receiver == null)
                _receiver = GetComponent<BCSSignalReceiverBase>();

            if (_receiver == null)
                return false;

            Player player = human as Player;
            if (player == null)
                return false;

            // When the access check fails, the method still returns true, marking the press as
            // handled, but changes nothing.
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
                return true;

            // Shift is checked before Alt, so pressing Shift+Alt+use only toggles the default
            // state.
            if (IsShiftHeld())
            {
                // Reads the current value and writes its inverse, so each press flips the state
                // once.
                bool next = !_receiver.GetDefaultState();
                _receiver.SetDefaultState(next);
                player.Message(MessageHud.MessageType.Center, "Default state: " + (next ? "True" : "False"));
                return true;
            }

            if (IsAltHeld())
            {
                bool next = !_receiver.GetEventState();
                _receiver.SetEventState(next);
                player.Message(MessageHud.MessageType.Center, "Event state: " + (next ? "True" : "False"));
                return true;
            }

            // Reports the missing prompt to the player and returns true rather than failing
            // silently.
            if (TextInput.instance == null)
            {
                player.Message(MessageHud.MessageType.Center, "Text input unavailable");
                return true;
            }

            // Passes this component as the prompt's receiver, so the confirmed text arrives in
            // SetText below.
            TextInput.instance.RequestText(this, "Signal name", 32);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public string GetText()
        {
            return _receiver != null ? _receiver.GetSignalName() : string.Empty;
        }

        public void SetText(string text)
        {
            if (_receiver == null)
                _receiver = GetComponent<BCSSignalReceiverBase>();

            if (_receiver == null)
                return;

            // Null becomes an empty name and surrounding whitespace is trimmed, so "  door " is
            // stored as "door".
            _receiver.SetSignalName(text == null ? string.Empty : text.Trim());
        }

        private void HandleDurationInput()
        {
            if (_receiver == null)
                return;

            // Only keys pressed within 0.25 s of the last hover-text request count, so the object
            // must effectively be under the cursor.
            if (Time.time - _lastHoverTime > 0.25f)
                return;

            if (!PrivateArea.CheckAccess(transform.position, 0f, false, false))
                return;

            // KeyCode.Equals is the main-keyboard =/+ key, so the unshifted key works as plus.
            if (Input.GetKeyDown(KeyCode.Equals) || Input.GetKeyDown(KeyCode.KeypadPlus))
            {
                _receiver.SetEventDuration(_receiver.GetEventDuration() + m_durationStep);
            }

            if (Input.GetKeyDown(KeyCode.Minus) || Input.GetKeyDown(KeyCode.KeypadMinus))
            {
                // The value is passed on without a lower bound. BCSSignalReceiverRuntime treats
                // any duration at or below zero as untimed, so 0 minus 1 behaves like 0 there.
                _receiver.SetEventDuration(_receiver.GetEventDuration() - m_durationStep);
            }
        }

        private static bool IsShiftHeld()
        {
            return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }

        private static bool IsAltHeld()
        {
            return Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        }
    }
}
