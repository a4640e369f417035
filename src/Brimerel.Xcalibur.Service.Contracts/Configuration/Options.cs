/*
 * Bit flags that can be combined; None (0) sets none.
 */
using System;

namespace Brimerel.Xcalibur.Service.Contracts.Configuration
{
    [Flags]
    public enum Options
    {
        None = 0,
        WaitAfterUserError = 1,
        WaitBeforeUserError = 2
    }
}
