namespace Replay.Common.Implementation.Utilities.StatusWriter
{
    using System;

    /// <summary>
    /// Console color changer intended to be used in using statement.
    /// We should set color and restore it after finish using
    /// </summary>
    /// <remarks>
    /// Usage
    /// <code>
    /// 
    /// using (new ConsoleColorChanger(ConsoleColor.Red))
    /// {
    ///     // Set red text here.
    /// } // Set default color again.
    /// </code>
    /// </remarks>
    public sealed class ConsoleColorChanger : IDisposable
    {
        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ConsoleColorChanger"/> class.
        /// </summary>
        /// <param name="color">
        /// Console color to be set
        /// </param>
        public ConsoleColorChanger(ConsoleColor color)
        {
            // The previous colour is not saved, so nested changers do not restore the outer
            // colour.
            Console.ForegroundColor = color;
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Dispose method to restore console color.
        /// </summary>
        public void Dispose()
        {
            // This resets to the console's default colours rather than the colour in use before
            // construction.
            Console.ResetColor();
        }

        #endregion
    }
}
