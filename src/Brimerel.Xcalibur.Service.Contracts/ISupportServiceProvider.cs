/*
 * Exposes an IServiceProvider for resolving services.
 */
using System;

namespace Brimerel.Xcalibur.Service.Contracts
{
    public interface ISupportServiceProvider
    {
        IServiceProvider ServiceProvider { get; }
    }
}
