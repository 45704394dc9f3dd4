/*
 * Polls an agent's RPC service on a background thread and publishes progress, recent log lines and
 * a status message through the DetailTask members. The thread starts in the constructor and keeps
 * running until the task becomes inactive. That happens when a caller calls Cancel, when the loop
 * sees that no task is running any more, or when an RPC call fails.
 */
using System;
using System.Collections;
using System.Threading;
using com.garmevan.rpc;
using CookComputing.XmlRpc;

namespace com.garmevan.console.common {
    public class ProgressTask : DetailTask {
        private readonly AgentModel _agent;
        /// <summary>
        /// Every log line fetched so far, in order; Details is rebuilt from it as a string array.
        /// </summary>
        private readonly ArrayList _logMessages = new ArrayList();
        private readonly Thread _thread;
        private bool _active = true;
        /// <summary>
        /// Index of the next log message to fetch from the agent.
        /// </summary>
        private int _lastLogMessage;

        protected BackupSelectionRpc _rpc;

        public ProgressTask(AgentModel agent) {
            _agent = agent;
            _rpc = _agent.getAgentRpc();
            _thread = new Thread(Run);
            _thread.Start();
        }

        public override bool IsActive {
            get {
                // Locks on this instance so Cancel from a caller and the polling thread read and
                // write the flag consistently.
                lock (this) {
                    return _active;
                }
            }
        }

        public override void Cancel() {
            lock (this) {
                _active = false;
            }
        }

        private void Run() {
            try {
                Thread.Sleep(200);
                while (IsActive) {
                    Hashtable taskStatus;
                    // Every call on the RPC proxy is made under a lock on it, so calls do not
                    // interleave with other code holding the same object.
                    lock (_rpc) {
                        taskStatus = _rpc.getServiceStatusBean();
                    }
                    CurrentStep = (int) taskStatus["taskCurrentPos"];
                    StepCount = (int) taskStatus["taskMaximum"];
                    var taskId = (int) taskStatus["taskID"];

                    int messageCount = taskStatus["messageCount"] as int? ?? 0; // on restore this is nullable
                    // At most the last ten messages are fetched when catching up; e.g. a first
                    // poll with 25 messages starts at 15 and fetches 15 to 24, and a later poll
                    // with 27 continues from 25.
                    _lastLogMessage = Math.Max(messageCount - 10, _lastLogMessage);
                    bool logsAdded = false;
                    try {
                        while (IsActive && _lastLogMessage < messageCount) {
                            string message;
                            lock (_rpc) {
                                message = _rpc.getMessage(_lastLogMessage);
                            }
                            _logMessages.Add(message);
                            _lastLogMessage++;
                            logsAdded = true;
                        }
                    } catch (Exception ex) {
                        _logMessages.Add(ex.Message);
                        logsAdded = true;
                    }

                    if (logsAdded) {
                        Details = (string[]) _logMessages.ToArray(typeof(string));
                    }

                    string msg;
                    if (taskId != 0) // bit of a misused variable, if 0 there is no task running
                        msg = (string)taskStatus["submessage"];
                    else {
                        Hashtable lastError;
                        lock (_rpc) {
                            lastError = _rpc.getLastError();
                        }

                        // With no task running, the last error decides the final message: a
                        // non-zero code shows the newest entry of the summary errors, or a generic
                        // failure text if that list is empty, and code 0 means completed; the loop
                        // then ends after this pass.
                        var errorCode = (int)lastError["code"];
                        if (errorCode != 0) {
                            var summary = (Hashtable)lastError["summary"];
                            var errors = (Array)summary["errors"];
                            msg = errors.Length == 0 ? "Failed, inspect log files" : (string)errors.GetValue(errors.Length - 1);
                        }
                        else
                            msg = "Completed";
                        Cancel();
                    }
                    Message = msg;
                    Thread.Sleep(300);
                }
            } catch (XmlRpcFaultException xre) {
                Message = xre.Message;
            } catch (Exception ex) {
                Message = ex.Message;
            } finally {
                // However the loop exits, the task is left inactive.
                Cancel();
            }
        }
    }
}
