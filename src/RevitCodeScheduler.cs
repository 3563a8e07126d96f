/*
 * Holds the Revit external events through which requests from the socket side run inside Revit's
 * API context. Initialize must run first: it creates one handler for each job (dynamic code,
 * context snapshot and linked-model scan) and wraps each in an ExternalEvent. The Try and Send
 * methods only set inputs and raise those events, and Revit invokes the handlers later.
 * RefreshCommandData passes new command data to the code and context handlers.
 */
using System;
using Autodesk.Revit.UI;

namespace tormemex.WebSocket
{
    public static class RevitCodeScheduler
    {
        private static ExternalCommandData _commandData;
        private static DynamicCodeExecutor _executor;
        private static ExternalEvent _externalEvent;

        private static ContextRequestHandler _contextHandler;
        private static ExternalEvent _contextEvent;

        private static LinkedModelScanExecutor _linkedModelScanExecutor;
        private static ExternalEvent _linkedModelScanEvent;
        /// <summary>
        /// Zero means no scan has been raised yet, which lets the first request through whatever
        /// the elapsed time.
        /// </summary>
        private static long _lastLinkedModelScanTicks;
        private const int LinkedModelScanDebounceMs = 2500;

        /// <summary>
        /// The linked-model scan executor keeps the application it got at Initialize and is not
        /// updated here.
        /// </summary>
        public static void RefreshCommandData(ExternalCommandData commandData)
        {
            _commandData = commandData;
            _executor?.UpdateCommandData(commandData);
            _contextHandler?.UpdateCommandData(commandData);
        }

        public static void Initialize(ExternalCommandData commandData)
        {
            _commandData = commandData;

            _executor = new DynamicCodeExecutor(commandData);
            _externalEvent = ExternalEvent.Create(_executor);

            _contextHandler = new ContextRequestHandler(commandData);
            _contextEvent = ExternalEvent.Create(_contextHandler);

            _linkedModelScanExecutor = new LinkedModelScanExecutor(commandData.Application);
            _linkedModelScanEvent = ExternalEvent.Create(_linkedModelScanExecutor);
        }

        /// <summary>
        /// Raise failures are reported to the error channel rather than thrown. Before Initialize,
        /// the null event makes this call do nothing.
        /// </summary>
        public static void SendContextUpdate()
        {
            try
            {
                _contextEvent?.Raise();
            }
            catch (Exception ex)
            {
                WebSocketMessenger.SendErrorToErrorChannel("[Context Scheduler Error]\n" + ex.Message);
            }
        }

        /// <summary>
        /// Schedula lo scan modelli linkati con debounce anti-spam.
        /// Ritorna true se il raise e' partito o e' stato saltato, false se in errore.
        /// </summary>
        public static bool TryScheduleLinkedModelScan(out string errorMessage)
        {
            errorMessage = null;
            var now = DateTime.UtcNow.Ticks;
            // Example: a request 1,000 ms after the last raise falls inside the 2,500 ms window
            // and returns true without raising, so the caller sees the same result for a skipped
            // scan as for a started one.
            var elapsedMs = (now - _lastLinkedModelScanTicks) / TimeSpan.TicksPerMillisecond;
            if (_lastLinkedModelScanTicks != 0 && elapsedMs < LinkedModelScanDebounceMs)
            {
                return true;
            }
            // The timestamp is stored before Raise, so a raise that fails still opens a new
            // debounce window.
            _lastLinkedModelScanTicks = now;

            try
            {
                _linkedModelScanEvent.Raise();
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = "Errore nella schedulazione scan modelli linkati: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Checks run in order: blank code, then more than 102,400 characters, then an execution
        /// slot from WebSocketSessionAuth. Only when all three pass is the code handed to the
        /// executor and its event raised.
        /// </summary>
        public static bool TrySchedule(string code, out string errorMessage)
        {
            errorMessage = null;

            if (string.IsNullOrWhiteSpace(code))
            {
                errorMessage = "Codice vuoto.";
                return false;
            }

            if (code.Length > 102400)
            {
                errorMessage = "Payload troppo grande.";
                return false;
            }

            if (!WebSocketSessionAuth.TryAcquireExecutionSlot())
            {
                errorMessage = "Rate limit: attendi prima di inviare altro codice.";
                return false;
            }

            try
            {
                // SetCode comes before Raise so the code is already in place when Revit handles
                // the event.
                _executor.SetCode(code);
                _externalEvent.Raise();
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = "Errore nella schedulazione: " + ex.Message;
                return false;
            }
        }
    }
}
