/*
 * Supplies named loggers and opens nested or keyed logging contexts, each returned as an
 * IDisposable.
 */
using System;

namespace TRuDI.HanAdapter.EvteLix.Logging
{
	public interface ILogProvider
    {
		Logger GetLogger(string name);

		IDisposable OpenNestedContext(string message);

		IDisposable OpenMappedContext(string key, object value, bool destructure = false);
    }
}
