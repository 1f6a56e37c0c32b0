/*
 * Keeps a single static list of build piece name strings, and defines nothing else.
 */
namespace DalmeRia
{
    class BuildPieceList
    {
        /// <summary>
        /// Entries all end in "_bal" and sit in no sorted order. Track pieces, signal pieces, four
        /// wagons and a build station share the one array.
        /// </summary>
        public static string[] buildPieces = { "daycycleSignalEmitter_bal", "pressenceSignalEmitter_bal", "railtrackSignalEmitter_bal", "railSignalLiftGate_bal", "railSignalDoor_bal",
        "railtrackStop_bal",
        "railtrackLampReciver_bal",
        "railtrackControl_bal",
        "railtrackSignalStopReceiver_bal",
        "railtrackContainer_bal",
        "railtrackUnload_bal",
        "railtrackSpeed_bal",
        "railtrack_bal", "railtrack1m_bal", "railtrack4m_bal", "railtrack8m_bal", "railtrackRamp_bal", "railtrackRamp26short_bal", "railtrackRamp45_bal", "railtrackRamp45short_bal", "railtrackRamp64_bal", "railtrackCross_bal",
        "railtrackSwitchLeft_bal", "railtrackSwitchMid_bal", "railtrackSwitchRight_bal", "railtrackTurnRight15_bal", "railtrackTurnRight30_bal", "railtrackTurnRight45_bal",
        "railtrackTurnLeft15_bal", "railtrackTurnLeft30_bal", "railtrackTurnLeft45_bal",
        "railtrackJump4m_bal", "railtrackJump6m_bal", "railtrackJump8m_bal","railtrackDrop8m_bal","railtrackDrawbridge10m_bal",
        "RailPowerWagon_bal", "RailCargoWagon_bal", "RailTableWagon_bal", "RailPersonelWagon_bal","piece_buildstation_bal" };

    }
}
