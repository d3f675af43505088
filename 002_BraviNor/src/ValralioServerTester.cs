/*
 * Tests a list of servers one at a time, starting with the previously used server when it is in
 * the list, and reports completion or abort to ValralioServerManager. Each test resolves a
 * server's connections asynchronously. Its callback makes the first available server active when
 * no server is active yet, then starts the next test. Disposing during a test marks it aborted and
 * cancels the pending resolve, and the next callback then reports the abort.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BraviNor
{
    public class ValralioServerTester : IDisposable
    {
        ServersTestStatus _status;
        List<ValralioServer> _serversToTest;
        /// <summary>
        /// Passed unchanged to every ResolveConnections call.
        /// </summary>
        bool _forceTesting;
        ValralioServer _activelyTestingServer;
        /// <summary>
        /// Captured at construction and passed with each completion or abort report.
        /// </summary>
        DateTime _startTestTime = DateTime.UtcNow;

        public ValralioServerTester(bool forceTesting, string previousServerId, List<ValralioServer> serversToTest)
        {
            // An empty or missing list reports completion right away, before the constructor
            // returns, and leaves the list field null.
            if (serversToTest == null || serversToTest.Count == 0)
            {
                OnComplete();
                return;
            }

            // Try the previous server first
            ValralioServer previousServer = null;

            if (previousServerId != null)
            {
                previousServer = serversToTest.FirstOrDefault(s => s.Id == previousServerId);
            }

            // The caller's list is used directly and shrinks as servers are taken from it.
            _serversToTest = serversToTest;
            _forceTesting = forceTesting;

            if (previousServer != null)
            {
                // Removed before its test starts, so the loop does not test it a second time.
                _serversToTest.Remove(previousServer);
                TestServer(previousServer);
            }
            else
            {
                OnTestNextServer();
            }
        }

        void TestServer(ValralioServer server)
        {
            _activelyTestingServer = server;
            server.ResolveConnections(
                _forceTesting ,
                (ValralioDevice testedServer) =>
                {
                    // Checked on each callback because Dispose may have run while the resolve was
                    // pending.
                    if (_status == ServersTestStatus.Aborted)
                    {
                        OnAborted();
                        return;
                    }
                    
                    // The first server to resolve connections will be set as the active.
                    if (ValralioServerManager.Current.ActiveServer == null && testedServer.IsAvailable)
                    {
                        ValralioServerManager.Current.SetActiveServer((ValralioServer)testedServer);

                        ValralioServerManager.Current.RaisePreviousServerReady();
                    }

                    // Runs whether or not this server was available, so the remaining servers are
                    // tested in turn.
                    OnTestNextServer();
                }
                );
        }

        void OnTestNextServer()
        {
            // Takes servers from the front of the list, so they are tested in list order.
            if (_serversToTest.Count > 0)
            {
                ValralioServer server = _serversToTest[0];
                _serversToTest.RemoveAt(0);
                TestServer(server);
            }
            else
            {
                OnComplete();
            }
        }

        void OnAborted()
        {
            _status = ServersTestStatus.Aborted;
            ValralioServerManager.Current.RaiseConnectionTestComplete(_startTestTime, _status);
        }

        void OnComplete()
        {
            _status = ServersTestStatus.Completed;
            ValralioServerManager.Current.RaiseConnectionTestComplete(_startTestTime, _status);
        }

        #region IDisposable Members

        public void Dispose()
        {
            
            // Only a test in progress is aborted. Dispose in any other status does nothing.
            if (_status == ServersTestStatus.Testing)
            {
                _status = ServersTestStatus.Aborted;
                
                if (_activelyTestingServer != null)
                {
                    // queue an abort on any pending connection resolves.
                    _activelyTestingServer.CancelResolveConnections();
                    _activelyTestingServer = null;
                }
            }
        }

        #endregion
    }
}
