/*
 * Event data naming a test and the state it has reached.
 */
using System;

namespace RALMEFEN.Devices.Factory;

public class TestEventArgs : EventArgs
{
    public string Name { get; }

    public ETestState State { get; }

    public TestEventArgs(string name, ETestState state)
    {
        Name = name;
        State = state;
    }
}
