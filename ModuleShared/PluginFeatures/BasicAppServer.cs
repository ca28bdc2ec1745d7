/*
 * Abstract base for a simple application server that passes null to its base constructor. Derived
 * types must supply the application and module names, the user limit and the startup executable
 * and flags, and Sleep always throws NotSupportedException.
 */
using System;
using System.Collections.Generic;

namespace ModuleShared.PluginFeatures
{
	internal abstract partial class BasicAppServer : AppServerBase, IApplicationWrapper, IHasReadableConsole, IHasWriteableConsole, IHasSimpleUserList
	{
		protected BasicAppServer() : base(null)
		{
		}

		public abstract string ApplicationName { get; }

		public abstract string ModuleName { get; }

		public string BaseDirectory { get; set; }

		public abstract int MaxUsers { get; }

		public List<SimpleUser> Users { get; set; }

		public abstract string StartupExecutable { get; }

		public abstract string StartupFlags { get; }

		public event EventHandler<UserEventArgs> UserJoins;
		public event EventHandler<UserEventArgs> UserLeaves;

		public ActionResult Sleep()
		{
			throw new NotSupportedException();
		}
	}
}
