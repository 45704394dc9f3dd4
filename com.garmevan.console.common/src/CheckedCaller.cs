using System;

namespace com.garmevan.console.common
{
    /// <summary>
    /// A delegate for calling a method that doesn't throw any exception.
    /// </summary>
    public delegate void CheckedCall(params object[] parameters);

    /// <summary>
    /// <see cref="CheckedCaller"/> is a class that is capable of calling a method
    /// that doesn't throw any exception.
    /// </summary>
    public class CheckedCaller
    {
        /// <summary>
        /// Handler used by the overload that takes no handler; it is stored as given.
        /// </summary>
        private readonly FailureHandler _failure;
        /// <summary>
        /// Constructs a new instance of the <see cref="CheckedCaller"/> class.
        /// </summary>
        /// <param name="failureHandler"></param>
        public CheckedCaller(FailureHandler failureHandler)
        {
            _failure = failureHandler;
        }
        /// <summary>
        /// Checks and call the method represented by <paramref name="callee"/>.
        /// Also any exception that is thrown by <paramref name="callee"/> is hanlded
        /// by single <see cref="Exception"/> class instance.
        /// </summary>
        /// <param name="callee">The <see cref="CheckedCall"/> delegate that represents the method that should be called.</param>
        /// <param name="parameters">The parameters that should be passed to the checked method.</param>
        public void Call(CheckedCall callee, params object[] parameters)
        {
            // Forwards to the full overload with the handler given at construction.
            Call(callee, _failure, parameters);
        }

        /// <summary>
        /// Checks and call the method represented by <paramref name="callee"/>.
        /// Also any exception that is thrown by <paramref name="callee"/> is hanlded
        /// by single <see cref="Exception"/> class instance.
        /// </summary>
        /// <param name="callee">The <see cref="CheckedCall"/> delegate that represents the method that should be called.</param>
        /// <param name="failure">The handler that should be used to handle the thrown exception.</param>
        /// <param name="parameters">The parameters that should be passed to the checked method.</param>
        public void Call(CheckedCall callee, FailureHandler failure, params object[] parameters)
        {
            // Only exceptions from the callee are caught. An exception thrown by the failure
            // handler itself passes on to the caller.
            try
            {
                // The parameters array is passed through as one array, so the callee sees the
                // caller's own array.
                callee(parameters);
            }
            catch (Exception e)
            {
                // we reach here if the "callee" throws an exception
                failure(e);
            }
        }
    }
}
