/*
 * Reads and writes the station's operation state (in-operation flag, recent restart count,
 * socket-error restart count) through the shared StationState.Current object, logging any
 * exception instead of passing it to the caller.
 */
using System;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
namespace Zenvibex.ObraNia.ChargingStation.Common.Dal
{
	public static class OperationsDal
	{
		private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

		public static OperationData Get()
		{
			// Fallback if reading StationState throws: in operation with zero restarts of either
			// kind.
			OperationData opData = new OperationData(true, 0, 0);
			try
			{
				opData = new OperationData(StationState.Current.IsInOperation, StationState.Current.NumberOfRecentRestarts, StationState.Current.NumberOfSocketErrorRestarts);
			}
			catch (Exception ex)
			{
				_log.ErrorException("", ex);
			}
			// Only two of the three values are logged; the socket-error restart count is not.
			Utils.Info(_log, "IsInOperation={0}, NumberOfRestarts={1}", new object[2] { opData.IsInOperation, opData.NumberOfRestarts });
			return opData;
		}

		public static void Set(OperationData data)
		{
			try
			{
				StationState.Current.IsInOperation = data.IsInOperation;
				StationState.Current.NumberOfRecentRestarts = data.NumberOfRestarts;
				// Counters are copied before writing, so the file holds all three values together.
				StationState.Current.NumberOfSocketErrorRestarts = data.NumberOfSocketErrorRestarts;
				// If any earlier assignment throws, control jumps to the catch and the file is not
				// written.
				StationState.Current.WriteToFile(_log);
			}
			catch (Exception ex)
			{
				_log.ErrorException("", ex);
			}
		}
	}
}
