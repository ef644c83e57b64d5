// Stand-in for the maker's Awesome.Worker.Base: a named worker whose Elapsed runs every interval, never overlapping itself.
using System;
using System.Threading;
using Serilog;

namespace Awesome.Worker.Base
{
	public abstract class BaseWorker : IDisposable
	{
		private readonly string _name;
		private readonly TimeSpan _interval;
		private readonly bool _elapseOnStart;
		private Timer _timer;

		protected BaseWorker(string name, TimeSpan interval, bool elapseOnStart, ILogger logger)
		{
			_name = name;
			_interval = interval;
			_elapseOnStart = elapseOnStart;
			Logger = logger;
		}

		protected ILogger Logger { get; }

		public string Name => _name;

		public bool Running => _timer != null;

		public abstract void Elapsed();

		public void Start()
		{
			_timer = new Timer(_ => Tick(), null, _elapseOnStart ? TimeSpan.Zero : _interval, Timeout.InfiniteTimeSpan);
			Logger.Information("Worker {Name} started, every {Interval}", _name, _interval);
		}

		private void Tick()
		{
			try
			{
				Elapsed();
			}
			catch (Exception e)
			{
				Logger.Error(e, "Worker {Name} failed: {Message}", _name, e.Message);
			}
			_timer?.Change(_interval, Timeout.InfiniteTimeSpan);
		}

		public void Dispose()
		{
			_timer?.Dispose();
			_timer = null;
		}
	}
}
