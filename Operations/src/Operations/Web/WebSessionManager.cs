/*
 * Issues random web session ids and tracks how long each has been idle, expiring those idle longer
 * than the limit. GetNewSessionId registers every id it creates through AddSession. Exists looks
 * an id up and restarts its idle clock on each hit. One lock guards the session list, which is
 * shared by the caller-facing methods and by a timer callback that prunes expired entries. The
 * timer runs only while sessions exist.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Security.Cryptography;
using System.Linq;

using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;


using System.Diagnostics;

namespace Zenvibex.ObraNia.ChargingStation.Operations.Web
{
	internal class WebSessionManager : IDisposable
	{
		public const int MaxSessions = 20;
		public const int ExpiresAfterMinutes = 60;
		const int LengthOfSessionId = 16;
		const string SessionIdCharacters = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ-";
		const int PruneTimerPeriodSeconds = 60;

		private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

		private Timer _pruneSessionsTimer;

		private RandomNumberGenerator _random = new RNGCryptoServiceProvider();

		private object _lockSessionList = new object();
		private List<WebSession> _sessions = new List<WebSession>();

		class WebSession
		{
			public string SessionId;
			public Stopwatch IdleTime;
		}

		private bool _disposed = false;

		internal WebSessionManager()
		{
			// The timer is created stopped. AddSession starts it, and RemoveExpiredSessions stops
			// it once the list is empty.
			_pruneSessionsTimer = new Timer(PruneSessions, null, Timeout.Infinite, Timeout.Infinite);
		}

		private void PruneSessions(object notUsed)
		{
			_log.Debug("PruneSessions");
			RemoveExpiredSessions();
		}

		public string GetNewSessionId()
		{
			char[] sessionIdChars = new char[LengthOfSessionId];
			byte[] randomBytes = new byte[LengthOfSessionId];
			_random.GetBytes(randomBytes);

			for (int i = 0; i < LengthOfSessionId; i++)
			{
				// Each random byte, taken modulo the alphabet length, picks one character of the
				// id.
				sessionIdChars[i] = WebSessionManager.SessionIdCharacters[randomBytes[i] % WebSessionManager.SessionIdCharacters.Length];
			}

			string newSessionId = new string(sessionIdChars);

			AddSession(newSessionId);

			return newSessionId;
		}

		private void AddSession(string sessionId)
		{
			lock (_lockSessionList)
			{
				// Expired sessions are pruned first, so the cap below counts only live sessions.
				// Re-entering the same lock from the same thread is allowed.
				RemoveExpiredSessions();

				if (_sessions.Count >= WebSessionManager.MaxSessions)
				{
					// When the cap is reached, the session idle the longest is evicted. If every
					// idle time is 0 ms, the comparison never succeeds and index 0 is removed.
					int indexToRemove = 0;
					double idleTime = 0;

					for (int i = 0; i < _sessions.Count; i++)
					{
						if (_sessions[i].IdleTime.ElapsedMilliseconds > idleTime)
						{
							idleTime = _sessions[i].IdleTime.ElapsedMilliseconds;
							indexToRemove = i;
						}
					}
					
					_sessions.RemoveAt(indexToRemove);
				}

				var s = new WebSession()
				{
					SessionId = sessionId,
					IdleTime = new Stopwatch()
				};

				s.IdleTime.Start();
				_sessions.Add(s);

				// Each addition restarts the prune period from now.
				_pruneSessionsTimer.Change(WebSessionManager.PruneTimerPeriodSeconds * StationConstants.MS_IN_SEC, WebSessionManager.PruneTimerPeriodSeconds * StationConstants.MS_IN_SEC);

				_log.Debug("Added session. Total sessions: {0}", _sessions.Count);
			}
		}

		private void RemoveExpiredSessions()
		{
			lock (_lockSessionList)
			{
				for (int i = 0; i < _sessions.Count; )
				{
					// The expiry limit is ExpiresAfterMinutes, converted to milliseconds through
					// StationConstants.MS_IN_SEC.
					if (_sessions[i].IdleTime.ElapsedMilliseconds > (WebSessionManager.ExpiresAfterMinutes * 60 * StationConstants.MS_IN_SEC))
					{
						_log.Debug("Removing expired session: " + _sessions[i]);
						_sessions.RemoveAt(i);
					}
					else
						i++;
				}

				if (_sessions.Count == 0)
					_pruneSessionsTimer.Change(Timeout.Infinite, Timeout.Infinite);
			}
		}

		public bool Exists(string sessionId)
		{
			lock (_lockSessionList)
			{
				RemoveExpiredSessions();

				var found = _sessions.Where(s => s.SessionId == sessionId).FirstOrDefault();

				if (found != null)
				{
					// A successful lookup counts as activity, so the session's expiry is pushed
					// back.
					found.IdleTime.Reset();
					found.IdleTime.Start();
					return true;
				}

				return false;
			}
		}


		#region IDisposable Members
		public void Dispose()
		{
			Dispose(true);
		}

		~WebSessionManager()
		{
			Dispose(false);
		}

		/// <summary>
		/// The timer is disposed whether this is reached from Dispose or from the finalizer, and
		/// only on the first call.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				_log.Debug("Disposing WebSessionManager");
				try
				{
					_pruneSessionsTimer.Dispose();
				}
				catch { }

				_disposed = true;
			}

			if (disposing)
			{
				GC.SuppressFinalize(this);
			}
		}

		#endregion

	}
}
