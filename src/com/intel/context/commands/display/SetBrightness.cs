using System;
using System.Threading;
using System.Threading.Tasks;

using com.intel.context.providers.device.backlight;

namespace com.intel.context.commands.display
{
    public class SetBrightnessArguments
    {
        /// <summary>
        /// Transition length in milliseconds; 0 sets the target at once.
        /// </summary>
        public uint Length { get; set; }

        /// <summary>
        /// Target brightness in percent.
        /// </summary>
        public uint Target { get; set; }
    }

    public class SetBrightnessResult
    {
        /// <summary>
        /// "None" when the target was reached, "Superseded" when a newer SetBrightness took over.
        /// </summary>
        public string cancellationReason { get; set; }
    }

    /// <summary>
    /// Moves the backlight to the target in steps over the given length. A newer transition cancels
    /// the one in progress.
    /// </summary>
    class SetBrightnessCommand : ICommand
    {
        private const int StepMilliseconds = 50;
        private static int _generation;

        public Task<object> Execute(object arguments)
        {
            SetBrightnessArguments args = (SetBrightnessArguments)arguments;
            int generation = Interlocked.Increment(ref _generation);
            return Task.Run<object>(() =>
            {
                int start = DeviceBacklightProvider.ReadBrightness();
                // The last step lands on the target; a length under one step sets it at once.
                int steps = Math.Max(1, (int)(args.Length / StepMilliseconds));
                for (int step = 1; step <= steps; step++)
                {
                    if (generation != _generation)
                    {
                        return new SetBrightnessResult { cancellationReason = "Superseded" };
                    }
                    DeviceBacklightProvider.WriteBrightness((byte)(start + ((int)args.Target - start) * step / steps));
                    if (step < steps)
                    {
                        Thread.Sleep(StepMilliseconds);
                    }
                }
                return new SetBrightnessResult { cancellationReason = "None" };
            });
        }
    }
}
