/*
 * Central string keys for values stored on each object, grouped into rails, carts, unloading,
 * signals, container transfer, speed and drawbridge pieces, and presence signals. Holding them as
 * constants means every reader and writer spells a key the same way. Because they are const, their
 * values are compiled into calling code. Changing a string would stop lookups from finding values
 * already stored under the old key.
 */
namespace DalmeRia
{
    public static class BCSZdoKeys
    {
        /// <summary>
        /// Rail identity and links, with one neighbor key for each BCSRailNodeSide member A to D,
        /// plus stop, switch and timer values.
        /// </summary>
        public const string RailId = "hl_rail_id";
        public const string RailType = "hl_rail_type";
        public const string RailIsPlatform = "hl_is_platform";
        public const string NeighborA = "hl_neighbor_a";
        public const string NeighborB = "hl_neighbor_b";
        public const string NeighborC = "hl_neighbor_c";
        public const string NeighborD = "hl_neighbor_d";
        public const string RailForcedStop = "hl_rail_forced_stop";
        public const string RailSwitchDirection = "hl_rail_switch_direction";
        public const string RailStopMode = "hl_rail_stop_mode";
        public const string StopTimerSeconds = "hl_stop_timer_seconds";
        public const string StopTimerEndTime = "hl_stop_timer_end_time";
        public const string Halting = "hl_halting";

        /// <summary>
        /// Cart keys: the cart's own id, the ids of the carts at its front and back couplers, and
        /// its position on the current rail.
        /// </summary>
        public const string CartId = "hl_cart_id";
        public const string CartType = "hl_cart_type";
        public const string FrontCartId = "hl_front_cart_id";
        public const string BackCartId = "hl_back_cart_id";
        public const string CurrentRailId = "hl_current_rail_id";
        public const string DistanceOnRail = "hl_distance_on_rail";
        public const string ReversedOnRail = "hl_reversed_on_rail";
        public const string TravelReversedOnRail = "hl_travel_reversed_on_rail";
        public const string Running = "hl_running";
        public const string ActiveEngineId = "hl_active_engine_id";
        public const string FuelAmount = "hl_fuel_amount";
        public const string LastDriverId = "hl_last_driver_id";

        /// <summary>
        /// Unload settings; the filter key pairs with BCSRailUnloadFilter, and separate keys hold a
        /// unique item's prefab and name.
        /// </summary>
        public const string RailUnloadEnabled = "hl_rail_unload_enabled";
        public const string RailUnloadFilter = "hl_rail_unload_filter";
        public const string RailUnloadUniquePrefab = "hl_rail_unload_unique_prefab";
        public const string RailUnloadUniqueName = "hl_rail_unload_unique_name";
        public const string RailUnloadShowFilterIcon = "hl_rail_unload_show_filter_icon";

        /// <summary>
        /// Signal keys come in default and event pairs, for switch direction and for state, plus a
        /// door event state.
        /// </summary>
        public const string SignalSwitchDefaultDirection = "hl_signal_switch_default_direction";
        public const string SignalSwitchEventDirection = "hl_signal_switch_event_direction";
        public const string SignalEmitterActive = "hl_signal_emitter_active";
        public const string SignalName = "hl_signal_name";
        public const string SignalEmitterMode = "hl_signal_emitter_mode";
        public const string SignalEmitterRange = "hl_signal_emitter_range";
        public const string SignalDefaultState = "hl_signal_default_state";
        public const string SignalEventState = "hl_signal_event_state";
        public const string SignalEventDuration = "hl_signal_event_duration";
        public const string SignalDoorEventState = "hl_signal_door_event_state";
        public const string SignalReceiverActive = "hl_signal_receiver_active";
        /// <summary>
        /// Container transfer keys follow the unload group: mode, enabled flag, filter, and unique
        /// prefab and name.
        /// </summary>
        public const string RailContainerTransferMode = "hl_rail_container_transfer_mode";
        public const string RailContainerTransferEnabled = "hl_rail_container_transfer_enabled";
        public const string RailContainerTransferFilter = "hl_rail_container_transfer_filter";
        public const string RailContainerTransferUniquePrefab = "hl_rail_container_transfer_unique_prefab";
        public const string RailContainerTransferUniqueName = "hl_rail_container_transfer_unique_name";

        /// <summary>
        /// Speed piece default and current modes, and drawbridge state with the start time of its
        /// animation.
        /// </summary>
        public const string RailSpeedDefaultMode = "hl_rail_speed_default_mode";
        public const string RailSpeedCurrentMode = "hl_rail_speed_current_mode";
        public const string RailDrawbridgeState = "hl_rail_drawbridge_state";
        public const string RailDrawbridgeAnimStartTime = "hl_rail_drawbridge_anim_start_time";

        /// <summary>
        /// Presence signal keys: an active flag, name and range, plus target, shape and event,
        /// matching the three presence signal enums.
        /// </summary>
        public const string PresenceSignalActive = "hl_presence_signal_active";
        public const string PresenceSignalName = "hl_presence_signal_name";
        public const string PresenceSignalTarget = "hl_presence_signal_target";
        public const string PresenceSignalShape = "hl_presence_signal_shape";
        public const string PresenceSignalEvent = "hl_presence_signal_event";
        public const string PresenceSignalRange = "hl_presence_signal_range";
    }
}
