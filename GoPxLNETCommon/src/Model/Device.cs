/*
 * Holds a device's identity strings and classifies its model string.
 */
namespace GoPxLNETCommon.Model;

public class Device
{
    public string EngineId { get; set; }
    public string Id { get; set; }
    public string Model { get; set; }
    public string SerialNumber { get; set; }
    public string Version { get; set; }
    
    public static bool IsSmartCam(string model)
    {
        // Only a numeric model in 1000–1999 counts: "1500" gives true, while "2000" and "GoMax"
        // give false.
        if (!int.TryParse(model, out var code)) return false;
        
        return code >= 1000 && code <= 1999;
    }
    
    public static bool IsSmartCam(string model, string engineId)
    {
        // Also requires the 2dscanner engine.
        return engineId == "2dscanner" && IsSmartCam(model);
    }
    
    public static bool IsGoMax(string model)
    {
        // Exact, case-sensitive match on four names.
        return model == "GoMax" || model == "NX" || model == "Orin" || model == "OrinPlus";
    }
    
    public bool IsSmartCam() => IsSmartCam(Model, EngineId);
    public bool IsGoMax() => IsGoMax(Model);
}
