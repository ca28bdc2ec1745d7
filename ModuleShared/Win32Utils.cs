/*
 * Creates a Windows job object that is set to kill its processes when the job is closed, after
 * enabling two privileges on the current process token. Callers add processes with AddProcess.
 * Dispose, the finalizer or Close releases the job handle, and once the last handle is gone
 * Windows terminates the processes still in the job.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Runtime.InteropServices;

namespace ModuleShared
{
	public class Win32JobHandler : IDisposable
	{
		private IntPtr m_handle;
		private bool m_disposed = false;

		public Win32JobHandler()
		{
			// Privilege setup runs first and throws InvalidOperationException on any failure, in
			// which case no job object is created.
			PrivilegeUtils.EnablePrivileges();

			m_handle = NativeMethods.CreateJobObject(IntPtr.Zero, null);

			var info = new JOBOBJECT_BASIC_LIMIT_INFORMATION
			{
				LimitFlags = (uint)LimitFlags.JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE
			};

			var extendedInfo = new JOBOBJECT_EXTENDED_LIMIT_INFORMATION
			{
				BasicLimitInformation = info
			};

			// The extended limit struct is marshalled into a native buffer for
			// SetInformationJobObject, and the buffer is freed in finally whether or not the call
			// succeeds.
			int length = Marshal.SizeOf(typeof(JOBOBJECT_EXTENDED_LIMIT_INFORMATION));
			IntPtr extendedInfoPtr = Marshal.AllocHGlobal(length);
			try
			{
				Marshal.StructureToPtr(extendedInfo, extendedInfoPtr, false);

				if (!NativeMethods.SetInformationJobObject(m_handle, JobObjectInfoType.ExtendedLimitInformation, extendedInfoPtr, (uint)length))
				{
					throw new InvalidOperationException($"Unable to set information.  Error: {Marshal.GetLastWin32Error()}");
				}
			}
			finally
			{
				Marshal.FreeHGlobal(extendedInfoPtr);
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		~Win32JobHandler()
		{
			Dispose(false);
		}

		protected virtual void Dispose(bool disposing)
		{
			// The flag stops repeated Dispose calls and the finalizer from closing the handle a
			// second time.
			if (m_disposed)
				return;

			Close();
			m_disposed = true;
		}


		public void Close()
		{
			NativeMethods.CloseHandle(m_handle);
			m_handle = IntPtr.Zero;
		}

		/// <summary>
		/// Returns the result of the Win32 call instead of throwing, so the caller has to check for
		/// a false return.
		/// </summary>
		public bool AddProcess(IntPtr handle) => NativeMethods.AssignProcessToJobObject(m_handle, handle);
	}

	public static class PrivilegeUtils
	{
		private const int SE_PRIVILEGE_ENABLED = 0x00000002;
		private const string SE_ASSIGNPRIMARYTOKEN_NAME = "SeAssignPrimaryTokenPrivilege";
		private const string SE_INCREASE_QUOTA_NAME = "SeIncreaseQuotaPrivilege";

		public static void EnablePrivileges()
		{
			IntPtr currentProcess = NativeMethods.GetCurrentProcess();
			if (!NativeMethods.OpenProcessToken(currentProcess, 32, out IntPtr existingTokenHandle))
			{
				throw new InvalidOperationException($"Failed to open process token. Error: {Marshal.GetLastWin32Error()}");
			}

			try
			{
				var tp = new TOKEN_PRIVILEGES();

				// The struct carries a single LUID slot, which is reused for each of the two
				// adjustments.
				tp.PrivilegeCount = 1;

				// A null system name looks the privilege up on the local machine.
				if (!NativeMethods.LookupPrivilegeValue(null, SE_ASSIGNPRIMARYTOKEN_NAME, out tp.Privileges.Luid))
				{
					throw new InvalidOperationException($"Failed to lookup privilege value for {SE_ASSIGNPRIMARYTOKEN_NAME}. Error: {Marshal.GetLastWin32Error()}");
				}

				tp.Privileges.Attributes = SE_PRIVILEGE_ENABLED;
				if (!NativeMethods.AdjustTokenPrivileges(existingTokenHandle, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero))
				{
					throw new InvalidOperationException($"Failed to adjust token privileges for {SE_ASSIGNPRIMARYTOKEN_NAME}. Error: {Marshal.GetLastWin32Error()}");
				}

				if (!NativeMethods.LookupPrivilegeValue(null, SE_INCREASE_QUOTA_NAME, out tp.Privileges.Luid))
				{
					throw new InvalidOperationException($"Failed to lookup privilege value for {SE_INCREASE_QUOTA_NAME}. Error: {Marshal.GetLastWin32Error()}");
				}

				tp.Privileges.Attributes = SE_PRIVILEGE_ENABLED;
				if (!NativeMethods.AdjustTokenPrivileges(existingTokenHandle, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero))
				{
					throw new InvalidOperationException($"Failed to adjust token privileges for {SE_INCREASE_QUOTA_NAME}. Error: {Marshal.GetLastWin32Error()}");
				}
			}
			finally
			{
				// The token handle is closed even when a lookup or adjustment throws.
				NativeMethods.CloseHandle(existingTokenHandle);
			}
		}

	}
}
