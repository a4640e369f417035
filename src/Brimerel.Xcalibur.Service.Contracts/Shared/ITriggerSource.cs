/*
 * An event raised with arbitrary data through RaiseTrigger.
 */
using System;

namespace Brimerel.Xcalibur.Service.Contracts.Shared
{
    public interface ITriggerSource
    {
        event EventHandler<object> Triggered;

        void RaiseTrigger(object data);
    }
}
