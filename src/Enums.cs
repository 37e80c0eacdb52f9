namespace Controller_Win
{
    // IDLE comes first, so it is the default (ControllerClient.previous_measureMode relies on it).
    public enum MEASUREMODE { IDLE, CONTINUOUS, TRIGGER, FIXED_VOL }

    public enum DEVICETYPE { F900, F920, F940, F950, F960, SPORTSENSE }

    public enum SENSORTYPE { NONE, C2H4, CO2, O2, TEMPERATURE, RH, FLOW }
}
