/*
 * Progress type passed to IJobExecutor; it carries no data.
 */
using System;

namespace Brimerel.Xcalibur.Common.Models.Queue
{
    public class ProgressChangedEventArgs : EventArgs
    {
    }
}
