/*
 * Sized empty structs, exception types for a failed module load and a shared handler registration
 * for domain unload, kept under CrtImplementationDetails.
 */
using System;
using System.Runtime.InteropServices;

// The C++ runtime's module support types that Module1.cs uses.
namespace CrtImplementationDetails
{
    /// <summary>
    /// Four bytes that hold the GCHandle stored by Module1.GcRootCreate.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct gcroot
    {
    }

    /// <summary>
    /// Holds a gcroot at offset 0.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct LanguageSupport
    {
    }

    internal class Progress
    {
        internal enum State
        {
            DoNotUse
        }
    }

    internal class ModuleLoadException : Exception
    {
        public ModuleLoadException(string message) : base(message)
        {
        }

        public ModuleLoadException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Carries a third exception beside the message and inner exception, for a failure raised while
    /// the first was being handled.
    /// </summary>
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException) : base(message, innerException)
        {
            NestedException = nestedException;
        }

        public Exception NestedException { get; }
    }

    internal class ModuleUninitializer
    {
        /// <summary>
        /// One shared instance, created when the type is first initialized.
        /// </summary>
        internal static ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

        internal void AddHandler(EventHandler handler)
        {
            // Each call adds another subscription, so a handler added twice runs twice when the
            // current AppDomain unloads.
            AppDomain.CurrentDomain.DomainUnload += handler;
        }
    }

    internal class ThisModule
    {
    }
}
