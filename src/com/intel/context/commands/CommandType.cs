/*
 * Names the commands the sensing layer knows, each by a URN identifier, and, for commands that run
 * in this process, by the class that executes them. CreateCommand builds a new ICommand on every
 * call through Activator, so a command class needs a public parameterless constructor. The two
 * power request entries carry no class, so CreateCommand throws for them.
 */
using System;
using System.Threading.Tasks;

using com.intel.context.commands.display;

namespace com.intel.context.commands
{
    /// <summary>
    /// A command run in this process (CommandClass set) or by the helper (CommandClass null).
    /// </summary>
    public interface ICommand
    {
        Task<object> Execute(object arguments);
    }

    public sealed class CommandType
    {
        public static CommandType SetBrightness = new CommandType()
        {
            Identifier = "urn:x-intel:context:command:display:setbrightness",
            CommandClass = typeof(SetBrightnessCommand)
        };

        public static CommandType CreatePowerRequest = new CommandType()
        {
            Identifier = "urn:x-intel:context:command:powerrequest:create"
        };

        public static CommandType ClearPowerRequest = new CommandType()
        {
            Identifier = "urn:x-intel:context:command:powerrequest:clear"
        };

        public string Identifier { get; set; }

        private Type CommandClass { get; set; }

        public override string ToString()
        {
            return Identifier;
        }

        internal ICommand CreateCommand()
        {
            // A null CommandClass marks a command the helper process carries out, so the call
            // fails with NotSupportedException before Activator is ever handed a null type.
            if (CommandClass == null)
            {
                throw new NotSupportedException(Identifier + " runs in the helper process");
            }
            return (ICommand)Activator.CreateInstance(CommandClass);
        }
    }
}
