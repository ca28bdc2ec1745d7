/*
 * Defines event argument types that hand a user, a user action or chat message, a block placement,
 * or server lag figures to event handlers. The user-based types take a SimpleUser in the
 * constructor, keep it read-only, and derive UserID from it on each read.
 */
using System;

namespace ModuleShared
{
    public class BlockPlacedEventArgs : EventArgs
    {
        public string Username { get; set; }
        public string Position { get; set; }

        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
    }

    public class UserEventArgs : EventArgs
    {
        public UserEventArgs(SimpleUser User)
        {
            this.User = User;
        }

        public SimpleUser User { get; private set; }
        /// <summary>
        /// Computed from SimpleUser.UID on every read, which falls back to a hash of the name when
        /// Id is empty. A null User makes this throw.
        /// </summary>
        public string UserID { get { return User.UID; } }
    }

    /// <summary>
    /// This event occurs when a user triggers their primary or secondary mouse buttons.
    /// </summary>
    public class UserActionEventArgs : EventArgs
    {
        public UserActionEventArgs(SimpleUser User, string Action)
        {
            this.User = User;
            this.Action = Action;
        }

        public SimpleUser User { get; private set; }
        public string UserID { get { return User.UID; } }
        public string Action { get; private set; }
    }

    public class UserChatEventArgs : EventArgs
    {
        public UserChatEventArgs(SimpleUser User, string Message)
        {
            this.User = User;
            this.Message = Message;
        }

        public SimpleUser User { get; private set; }
        public string UserID { get { return User.UID; } }
        public string Message { get; private set; }
    }

    public class ServerLagEventArgs : EventArgs
    {
        /// <summary>
        /// Both figures are stored exactly as given, with no range check.
        /// </summary>
        public ServerLagEventArgs(int MillisecondsBehind, int TicksSkipped)
        {
            this.MillisecondsBehind = MillisecondsBehind;
            this.TicksSkipped = TicksSkipped;
        }

        public int MillisecondsBehind { get; private set; }
        public int TicksSkipped { get; private set; }
    }
}
