/*
 * Event data carrying a test's name, its state and a payload of type T.
 */
using System;

namespace RALMEFEN.Devices.Factory;

public class TestDataEventArgs<T> : EventArgs
{
    public string Name { get; }

    public T Data { get; }

    public ETestState Status { get; }

    public TestDataEventArgs(string name, T data, ETestState status)
    {
        Name = name;
        Data = data;
        Status = status;
    }
}
