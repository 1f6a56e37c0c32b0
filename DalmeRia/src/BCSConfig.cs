/*
 * Binds the mod's settings to a BepInEx config file and exposes them as clamped static properties
 * for the rest of the program. Initialize must run once before values come from the file. It
 * creates a ServerSync ConfigSync and registers a lock entry. Every gameplay entry goes through
 * BindSynced so the host's values can replace local ones, while the control keys and debug flags
 * stay client-only. Before that, or when an entry is null, each property returns a built-in
 * default. Every float read passes through ReadFloat, so NaN, infinite or out-of-range values
 * never reach callers.
 */
using Brivovel.Shared;
using BepInEx.Configuration;
using UnityEngine;

namespace DalmeRia
{
    internal static class BCSConfig
    {
        /// <summary>
        /// Created in Initialize; BindSynced dereferences it, so every synced binding must come
        /// after its construction.
        /// </summary>
        private static ServerSync.ConfigSync _configSync;
        /// <summary>
        /// Bound with plain Bind and handed to ServerSync as the locking entry; no property here
        /// reads it, so it only affects how ServerSync treats the synced entries.
        /// </summary>
        private static ConfigEntry<bool> _lockConfiguration;

        private static ConfigEntry<float> _trainSpeedMultiplier;
        private static ConfigEntry<float> _maximumTrainSpeed;
        private static ConfigEntry<bool> _straightRunAcceleration;
        private static ConfigEntry<bool> _slopeSpeedEffects;
        private static ConfigEntry<float> _speedRailMultiplier;

        private static ConfigEntry<bool> _autoCoupling;
        private static ConfigEntry<float> _autoCoupleRadius;

        private static ConfigEntry<bool> _enableRunDamage;
        private static ConfigEntry<float> _runDamageMultiplier;
        private static ConfigEntry<float> _runKnockbackMultiplier;

        private static ConfigEntry<int> _minimumCargoOperationStopTime;
        private static ConfigEntry<float> _unloaderSpeedMultiplier;

        private static ConfigEntry<float> _signalMaximumRange;
        private static ConfigEntry<float> _presenceSignalMaximumRange;
        private static ConfigEntry<float> _dayNightSignalMaximumRange;
        private static ConfigEntry<float> _maximumSignalDuration;

        private static ConfigEntry<KeyCode> _switchModifierKey;
        private static ConfigEntry<KeyCode> _cameraModifierKey;
        private static ConfigEntry<bool> _debugLogging;
        private static ConfigEntry<bool> _audioRoutingDebugLogging;

        /// <summary>
        /// Set only at the end of Initialize; the GetEffective helpers switch from authored maxima
        /// to configured ones once it is true.
        /// </summary>
        public static bool IsInitialized { get; private set; }

        public static void Initialize(ConfigFile config)
        {
            // A second call or a null file is a silent no-op, so entries and the change handler
            // are bound at most once.
            if (IsInitialized || config == null)
            {
                return;
            }

            // Must exist before the first BindSynced call below; the display name and version
            // strings are handed to ServerSync for its peer checks.
            _configSync = new ServerSync.ConfigSync("brivovel.beldevio.LorviRia")
            {
                DisplayName = "LorviRia",
                CurrentVersion = "1.1.1",
                MinimumRequiredVersion = "1.1.1"
            };

            _lockConfiguration = config.Bind(
                "General",
                "LockConfiguration",
                true,
                "If enabled, gameplay configuration is controlled by the server/host through ServerSync.");

            _configSync.AddLockingConfigEntry(_lockConfiguration);

            // Each range passed here is repeated in the matching getter below, so a limit must be
            // changed in both places or the file will accept values the getter clamps away.
            _trainSpeedMultiplier = BindSynced(
                config,
                "Train",
                "TrainSpeedMultiplier",
                1f,
                "Scales the powered cart's normal cruise/minimum speed. Temporary speed-rail boost limits remain separate.",
                new AcceptableValueRange<float>(0.25f, 4f));

            _maximumTrainSpeed = BindSynced(
                config,
                "Train",
                "MaximumTrainSpeed",
                16f,
                "Maximum normal train speed before temporary speed-rail boost headroom is applied.",
                new AcceptableValueRange<float>(1f, 64f));

            _straightRunAcceleration = BindSynced(
                config,
                "Train",
                "StraightRunAcceleration",
                true,
                "Enables the existing straight-track acceleration bonus. Disabling it leaves base movement intact.");

            _slopeSpeedEffects = BindSynced(
                config,
                "Train",
                "SlopeSpeedEffects",
                true,
                "Enables uphill/downhill speed and momentum effects. Disabling it leaves base movement intact.");

            _speedRailMultiplier = BindSynced(
                config,
                "Speed Rails",
                "SpeedRailMultiplier",
                1.75f,
                "Speed multiplier applied while the powered cart is on a speed rail.",
                new AcceptableValueRange<float>(0.1f, 4f));

            _autoCoupling = BindSynced(
                config,
                "Coupling",
                "AutoCoupling",
                true,
                "Enables automatic cart coupling after placement/manual repositioning. Manual coupling remains available when disabled.");

            _autoCoupleRadius = BindSynced(
                config,
                "Coupling",
                "AutoCoupleRadius",
                0.35f,
                "Maximum coupler distance used by automatic coupling.",
                new AcceptableValueRange<float>(0.05f, 2f));

            _enableRunDamage = BindSynced(
                config,
                "Train Damage",
                "EnableRunDamage",
                true,
                "Enables powered leading-cart collision damage while moving above the built-in threshold.");

            _runDamageMultiplier = BindSynced(
                config,
                "Train Damage",
                "RunDamageMultiplier",
                1f,
                "Global multiplier applied after the existing speed/cart-count run-damage curve.",
                new AcceptableValueRange<float>(0f, 5f));

            _runKnockbackMultiplier = BindSynced(
                config,
                "Train Damage",
                "RunKnockbackMultiplier",
                1f,
                "Global multiplier applied after the existing run-damage knockback curve.",
                new AcceptableValueRange<float>(0f, 5f));

            _minimumCargoOperationStopTime = BindSynced(
                config,
                "Cargo",
                "MinimumCargoOperationStopTime",
                3,
                "Minimum stop duration, in seconds, enforced for unload/container-transfer operations.",
                new AcceptableValueRange<int>(1, 60));

            _unloaderSpeedMultiplier = BindSynced(
                config,
                "Cargo",
                "UnloaderSpeedMultiplier",
                1f,
                "Scales item ejection cadence. Values above 1 are faster; values below 1 are slower.",
                new AcceptableValueRange<float>(0.25f, 4f));

            _signalMaximumRange = BindSynced(
                config,
                "Signals",
                "SignalMaximumRange",
                50f,
                "Maximum configurable range for standard rail/cart signal emitters.",
                new AcceptableValueRange<float>(1f, 250f));

            _presenceSignalMaximumRange = BindSynced(
                config,
                "Signals",
                "PresenceSignalMaximumRange",
                50f,
                "Maximum configurable range for presence signal emitters.",
                new AcceptableValueRange<float>(1f, 250f));

            _dayNightSignalMaximumRange = BindSynced(
                config,
                "Signals",
                "DayNightSignalMaximumRange",
                100f,
                "Maximum configurable range for day/night signal emitters.",
                new AcceptableValueRange<float>(1f, 500f));

            _maximumSignalDuration = BindSynced(
                config,
                "Signals",
                "MaximumSignalDuration",
                120f,
                "Maximum configurable signal delay/uphold/event duration in seconds.",
                new AcceptableValueRange<float>(0f, 600f));

            // Controls and debug entries use plain Bind, not BindSynced, so the host never
            // overwrites them and each client keeps its own values.
            _switchModifierKey = config.Bind(
                "Controls",
                "SwitchModifierKey",
                KeyCode.LeftShift,
                "Client-only modifier used by powered-cart remote switch/bridge controls.");

            _cameraModifierKey = config.Bind(
                "Controls",
                "CameraModifierKey",
                KeyCode.LeftAlt,
                "Client-only modifier used to cycle the powered-cart driver camera.");

            _debugLogging = config.Bind(
                "Debug",
                "EnableDebugLogging",
                false,
                "Client-only Rune Rails debug logging. Leave disabled for normal play.");

            _audioRoutingDebugLogging = config.Bind(
                "Debug",
                "EnableAudioRoutingDebugLogging",
                false,
                "Client-only detailed AudioRoutingService logging. Leave disabled unless diagnosing audio routing.");

            // Keeps AudioRoutingService.DebugLogging in step when the entry is edited while the
            // game runs.
            _audioRoutingDebugLogging.SettingChanged += (_, __) =>
            {
                Brivovel.Shared.AudioRoutingService.DebugLogging = AudioRoutingDebugLoggingEnabled;
            };

            IsInitialized = true;
            // Pushes the value already loaded from the file, because SettingChanged only fires on
            // later edits.
            Brivovel.Shared.AudioRoutingService.DebugLogging = AudioRoutingDebugLoggingEnabled;
        }

        /// <summary>
        /// Binds one entry, registers it with _configSync and marks it synchronized, then returns
        /// the local BepInEx entry so getters read whatever value ServerSync has applied. A null
        /// acceptableValues yields a description without range checking, as used for the boolean
        /// toggles.
        /// </summary>
        private static ConfigEntry<T> BindSynced<T>(
            ConfigFile config,
            string section,
            string key,
            T defaultValue,
            string description,
            AcceptableValueBase acceptableValues = null)
        {
            ConfigDescription desc = acceptableValues != null
                ? new ConfigDescription(description, acceptableValues)
                : new ConfigDescription(description);

            ConfigEntry<T> entry = config.Bind(section, key, defaultValue, desc);

            ServerSync.SyncedConfigEntry<T> synced = _configSync.AddConfigEntry(entry);
            synced.SynchronizedConfig = true;

            return entry;
        }

        public static float TrainSpeedMultiplier
        {
            get { return ReadFloat(_trainSpeedMultiplier, 1f, 0.25f, 4f); }
        }

        public static float MaximumTrainSpeed
        {
            get { return ReadFloat(_maximumTrainSpeed, 16f, 1f, 64f); }
        }

        public static bool StraightRunAccelerationEnabled
        {
            // Feature toggles that default on read as true when the entry is null, so behaviour
            // before Initialize matches the default config; the other toggles below follow the
            // same rule.
            get { return _straightRunAcceleration == null || _straightRunAcceleration.Value; }
        }

        public static bool SlopeSpeedEffectsEnabled
        {
            get { return _slopeSpeedEffects == null || _slopeSpeedEffects.Value; }
        }

        public static float SpeedRailMultiplier
        {
            get { return ReadFloat(_speedRailMultiplier, 1.75f, 0.1f, 4f); }
        }

        public static bool AutoCouplingEnabled
        {
            get { return _autoCoupling == null || _autoCoupling.Value; }
        }

        public static float AutoCoupleRadius
        {
            get { return ReadFloat(_autoCoupleRadius, 0.35f, 0.05f, 2f); }
        }

        public static bool RunDamageEnabled
        {
            get { return _enableRunDamage == null || _enableRunDamage.Value; }
        }

        public static float RunDamageMultiplier
        {
            get { return ReadFloat(_runDamageMultiplier, 1f, 0f, 5f); }
        }

        public static float RunKnockbackMultiplier
        {
            get { return ReadFloat(_runKnockbackMultiplier, 1f, 0f, 5f); }
        }

        public static int MinimumCargoOperationStopTime
        {
            get
            {
                // Integer counterpart of ReadFloat: a null entry gives 3 seconds, and a value
                // edited outside 1..60 is clamped, so 0 becomes 1 and 90 becomes 60.
                int value = _minimumCargoOperationStopTime != null ? _minimumCargoOperationStopTime.Value : 3;
                return Mathf.Clamp(value, 1, 60);
            }
        }

        public static float UnloaderSpeedMultiplier
        {
            get { return ReadFloat(_unloaderSpeedMultiplier, 1f, 0.25f, 4f); }
        }

        public static float SignalMaximumRange
        {
            get { return ReadFloat(_signalMaximumRange, 50f, 1f, 250f); }
        }

        public static float PresenceSignalMaximumRange
        {
            get { return ReadFloat(_presenceSignalMaximumRange, 50f, 1f, 250f); }
        }

        public static float DayNightSignalMaximumRange
        {
            get { return ReadFloat(_dayNightSignalMaximumRange, 100f, 1f, 500f); }
        }

        public static float MaximumSignalDuration
        {
            get { return ReadFloat(_maximumSignalDuration, 120f, 0f, 600f); }
        }

        public static KeyCode SwitchModifierKey
        {
            // Falls back to the same key as the bound default when the entry is not bound.
            get { return _switchModifierKey != null ? _switchModifierKey.Value : KeyCode.LeftShift; }
        }

        public static KeyCode CameraModifierKey
        {
            get { return _cameraModifierKey != null ? _cameraModifierKey.Value : KeyCode.LeftAlt; }
        }

        public static bool DebugLoggingEnabled
        {
            // Debug flags default off: a null entry reads false, the opposite of the feature
            // toggles above.
            get { return _debugLogging != null && _debugLogging.Value; }
        }

        public static bool AudioRoutingDebugLoggingEnabled
        {
            get { return _audioRoutingDebugLogging != null && _audioRoutingDebugLogging.Value; }
        }

        /// <summary>
        /// Before Initialize the prefab's authored maximum is used, floored at 1; afterwards the
        /// authored value is ignored and the configured, clamped maximum wins. For example,
        /// authoredMax 0.5 gives 1 before initialization and the configured value, 50 by default,
        /// after.
        /// </summary>
        public static float GetEffectiveSignalMaxRange(float authoredMax)
        {
            return IsInitialized ? SignalMaximumRange : Mathf.Max(1f, authoredMax);
        }

        public static float GetEffectivePresenceSignalMaxRange(float authoredMax)
        {
            return IsInitialized ? PresenceSignalMaximumRange : Mathf.Max(1f, authoredMax);
        }

        public static float GetEffectiveDayNightSignalMaxRange(float authoredMax)
        {
            return IsInitialized ? DayNightSignalMaximumRange : Mathf.Max(1f, authoredMax);
        }

        public static float GetEffectiveSignalMaxDuration(float authoredMax)
        {
            // Durations may be zero, so the uninitialized floor here is 0 rather than 1.
            return IsInitialized ? MaximumSignalDuration : Mathf.Max(0f, authoredMax);
        }

        /// <summary>
        /// Clamps a signal duration into a range whose minimum is never negative and whose maximum
        /// never falls below the minimum. Value 200, minDuration 5 and a configured maximum of 120
        /// give min 5, max 120, result 120. With minDuration 150 the max is raised to 150 and the
        /// result is 150, whatever the configured cap.
        /// </summary>
        public static float ClampSignalDuration(float value, float minDuration, float authoredMaxDuration)
        {
            float min = Mathf.Max(0f, minDuration);
            // Raising max to at least min keeps the range handed to Mathf.Clamp ordered.
            float max = Mathf.Max(min, GetEffectiveSignalMaxDuration(authoredMaxDuration));
            return Mathf.Clamp(value, min, max);
        }

        /// <summary>
        /// Shared float reader for the gameplay properties. A null entry yields the fallback, and
        /// so does NaN or infinity; the result is then clamped. For MaximumTrainSpeed, a stored 100
        /// returns 64, NaN returns 16, and an unbound entry returns 16.
        /// </summary>
        private static float ReadFloat(ConfigEntry<float> entry, float fallback, float min, float max)
        {
            float value = entry != null ? entry.Value : fallback;
            // Checked before clamping because Mathf.Clamp passes NaN through unchanged, and
            // infinity would otherwise land on a range edge instead of the fallback.
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                value = fallback;
            }

            return Mathf.Clamp(value, min, max);
        }
    }


}
