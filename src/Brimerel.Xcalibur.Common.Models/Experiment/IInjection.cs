/*
 * Minimal injection view exposing only its Guid.
 */
using System;

namespace Brimerel.Xcalibur.Common.Models.Experiment
{
    public interface IInjection
    {
        Guid Id { get; }
    }
}
