using System;

namespace Common.Commands
{
    /// <summary>
    /// Gives a command type a priority in the <see cref="CommandDictionary"/>: where the words of
    /// two commands match equally, the higher priority ranks first. Commands without it have
    /// priority 0.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class CommandSelectionPriorityAttribute : Attribute
    {
        public CommandSelectionPriorityAttribute(int priority)
        {
            Priority = priority;
        }

        public int Priority { get; private set; }
    }
}
