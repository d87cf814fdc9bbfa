namespace Elrotia.Domain.Sheets;

/// <summary>
/// Set of electrical installation facts the design notes are compiled from.
/// </summary>
public sealed record NoteFacts(
    int Category,               // electrical installation class I…IV (Rules 1.1.13)
    string VoltageText,         // '380/220 V', '220 V'
    string Earthing,            // 'TN-S', 'TN-C-S', 'TT', 'TN-C'
    bool Sockets,               // sockets are installed
    bool Rcd,                   // residual current device is installed
    bool Lighting,              // working lighting
    bool EmergencyLighting,     // emergency (evacuation + preventive) lighting
    bool ThreePhase,            // there are three-phase branches
    bool Production,            // a production facility (Rules 1.7.21 — earthing of process equipment)
    bool TxTask,
    string CableMarks,          // cable marks text
    string SocketHeight,        // socket mounting height
    string SwitchHeight,        // switch mounting height
    string PanelHeight,         // panel mounting height
    string PanelsText,          // panels text
    string CalcPowerKw,         // calculated power, kW
    string RcdMa,               // residual current device rating, mA
    string LightingNorm,        // lighting norm
    bool BuildingLoads = false  // building loads
);
