// Stand-in for the StandardUnits part of the units library (not served here): the quantities; Length = 1, Time = 4, Force = 8 and Torque = 19 as in the project's Measures enum.
namespace StandardUnits
{
    public enum EQuantity
    {
        Unknown = 0,
        NotDefined = Unknown,
        Undefined = Unknown,
        Length = 1,
        Extension = Length,
        Strain = 2,
        Speed = 3,
        Time = 4,
        TIME = Time,
        LoadRate = 5,
        Stiffness = 6,
        Temperature = 7,
        Force = 8,
        Load = 10,
        Torque = 19,
        TorqueAndMomentOfForce = 20,
    }
}
