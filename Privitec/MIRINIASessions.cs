/*
 * Runs a pool of host terminal sessions and the threads that grow, shrink, keep alive and shut it
 * down. A caller builds a SessionManager subclass by pool name or by a held session key. The
 * constructor finds or creates the shared PoolInfo through PoolConfig, connects a HostConnection,
 * and may start an expand thread. Release and Stop each hand the session to a PooledSession
 * thread, which can then trim sessions above the configured maximum. State is shared through the
 * static PoolConfig.pools array and the static PoolInfo.heldSessionKeys table, and subclasses hook
 * in through the virtual NewSession, SessionPreRelease, SessionPreStop and PoolInfoFactory
 * methods.
 */
using System;
using Privitec;

namespace Privitec {
    /// <summary>
    /// Mode strings passed to HostConnection.disconnect; PooledSession also compares its action
    /// against RELEASE and against the literal "stop", which equals STOP.
    /// </summary>
    public struct DISCONNECT {
        public static readonly string RESERVE = "reserve";
        public static readonly string STOP = "stop";
        public static readonly string RELEASE = "release";
    }

    /// <summary>
    /// Key names as bracketed strings, each a fixed text value such as "[pf1]" or "[ctrl-A]".
    /// </summary>
    public struct CMD {
        public static readonly string ENTER = "[enter]";
        public static readonly string PF1 = "[pf1]";
        public static readonly string PF2 = "[pf2]";
        public static readonly string PF3 = "[pf3]";
        public static readonly string PF4 = "[pf4]";
        public static readonly string PF5 = "[pf5]";
        public static readonly string PF6 = "[pf6]";
        public static readonly string PF7 = "[pf7]";
        public static readonly string PF8 = "[pf8]";
        public static readonly string PF9 = "[pf9]";
        public static readonly string PF10 = "[pf10]";
        public static readonly string PF11 = "[pf11]";
        public static readonly string PF12 = "[pf12]";
        public static readonly string PF13 = "[pf13]";
        public static readonly string PF14 = "[pf14]";
        public static readonly string PF15 = "[pf15]";
        public static readonly string PF16 = "[pf16]";
        public static readonly string PF17 = "[pf17]";
        public static readonly string PF18 = "[pf18]";
        public static readonly string PF19 = "[pf19]";
        public static readonly string PF20 = "[pf20]";
        public static readonly string PF21 = "[pf21]";
        public static readonly string PF22 = "[pf22]";
        public static readonly string PF23 = "[pf23]";
        public static readonly string PF24 = "[pf24]";

        public static readonly string CLEAR = "[clear]";
        public static readonly string HOME = "[home]";
        public static readonly string ERASEEOF = "[erase eof]";
        public static readonly string TAB = "[tab]";
        public static readonly string LEFTAB = "[left tab]";
        public static readonly string BACKTAB = "[back tab]";
        public static readonly string ESC = "[esc]";
        public static readonly string DELETE = "[delete]";
        public static readonly string BACKSPACE = "[backspace]";
        public static readonly string HELP = "[help]";
        public static readonly string INSERT = "[insert]";
        public static readonly string LEFT = "[left]";
        public static readonly string RIGHT = "[right]";
        public static readonly string UP = "[up]";
        public static readonly string DOWN = "[down]";
        public static readonly string NEWLINE = "[new line]";
        public static readonly string SPACE = "[space]";
        public static readonly string PRINT = "[print]";
        public static readonly string RESET = "[reset]";
        public static readonly string PLUS = "[plus]";
        public static readonly string END = "[end]";
        public static readonly string PAGEUP = "[page up]";
        public static readonly string PAGEDOWN = "[page down]";
        public static readonly string RECORDBACK = "[recordback]";
        public static readonly string RECBKSP = "[recbksp]";
        public static readonly string PA1 = "[pa1]";
        public static readonly string PA2 = "[pa2]";
        public static readonly string PA3 = "[pa3]";
        public static readonly string WORDDELETE = "[word delete]";
        public static readonly string FIELDEXIT = "[field exit]";
        public static readonly string ERASEINPUT = "[erase input]";
        public static readonly string SYSREQ = "[sysreq]";
        public static readonly string CURSELECT = "[cur select]";
        public static readonly string ATTN = "[attn]";
        public static readonly string PRINTPS = "[printps]";
        public static readonly string ERASEEOL = "[erase eol]";
        public static readonly string TEST = "[test]";
        public static readonly string CTRL_A = "[ctrl-A]";
        public static readonly string CTRL_B = "[ctrl-B]";
        public static readonly string CTRL_C = "[ctrl-C]";
        public static readonly string CTRL_D = "[ctrl-D]";
        public static readonly string CTRL_E = "[ctrl-E]";
        public static readonly string CTRL_F = "[ctrl-F]";
        public static readonly string CTRL_G = "[ctrl-G]";
        public static readonly string CTRL_H = "[ctrl-H]";
        public static readonly string CTRL_I = "[ctrl-I]";
        public static readonly string CTRL_J = "[ctrl-J]";
        public static readonly string CTRL_K = "[ctrl-K]";
        public static readonly string CTRL_L = "[ctrl-L]";
        public static readonly string CTRL_M = "[ctrl-M]";
        public static readonly string CTRL_N = "[ctrl-N]";
        public static readonly string CTRL_O = "[ctrl-O]";
        public static readonly string CTRL_P = "[ctrl-P]";
        public static readonly string CTRL_Q = "[ctrl-Q]";
        public static readonly string CTRL_R = "[ctrl-R]";
        public static readonly string CTRL_S = "[ctrl-S]";
        public static readonly string CTRL_T = "[ctrl-T]";
        public static readonly string CTRL_U = "[ctrl-U]";
        public static readonly string CTRL_V = "[ctrl-V]";
        public static readonly string CTRL_W = "[ctrl-W]";
        public static readonly string CTRL_X = "[ctrl-X]";
        public static readonly string CTRL_Y = "[ctrl-Y]";
        public static readonly string CTRL_Z = "[ctrl-Z]";
        public static readonly string CTRL_OPENSQUAREBRACKET = "[ctrl-[]";
        public static readonly string CTRL_CLOSESQUAREBRACKET = "[ctrl-]]";
        public static readonly string CTRL_BACKSLASH = "[ctrl-\\]";
        public static readonly string CTRL_TILDE = "[ctrl-~]";
        public static readonly string CTRL_QUESTIONMARK = "[ctrl-?]";
    }

    namespace SessionManager {

        using System.Collections;
        using System.Threading;
        using System.Configuration;
        using ValvoRa;

        /// <summary>
        /// Finds or creates the PoolInfo for a pool name and exposes its settings; all managers
        /// share the static pools array, so one PoolInfo serves each configured name.
        /// </summary>
        class PoolConfig {
            /// <summary>
            /// One slot per configured pool, filled in order as names are first requested; an empty
            /// slot ends the search for a name.
            /// </summary>
            public static PoolInfo[] pools;

            //number of session pools defined in Web.config. It's a function to allow run-time configuration
            private static int statNumPools;
            /// <summary>
            /// Reads mirinia.numPools once and caches it in statNumPools while it is nonzero.
            /// </summary>
            public static int numPools {
                get {
                    // Zero means nothing is cached yet. A missing or unreadable mirinia.numPools also
                    // leaves it at zero, so the setting is re-read on every access.
                    if (statNumPools == 0) {
                        try {
                            AppSettingsReader reader = new AppSettingsReader();
                            statNumPools = (int)reader.GetValue("mirinia.numPools", typeof(int));
                        } catch (Exception e) {
                            string s = e.Message;
                            statNumPools = 0;
                        }
                    }
                    return statNumPools;
                }
            }

            public PoolInfo pool;

            // Static Constructor
            static PoolConfig() {
                // The array length is fixed here from the setting as read at type initialization.
                pools = new PoolInfo[numPools];
                // Clearing the cache makes the next numPools access read the setting again.
                statNumPools = 0;
            }

            /// <summary>
            /// Scans the slots for the name, creates a PoolInfo in the first empty slot if the name
            /// isn't found, and throws if every slot holds another name. Example: numPools 3 with
            /// slots ["A", empty, empty] and name "B" stops at i=1 and fills slot 1. With numPools
            /// 0 the loop never runs, i equals 0, and the constructor throws.
            /// </summary>
            public PoolConfig(string name, SessionManager sm) {
                int i=0;

                // One constructor at a time, so that two first requests for a pool set up a single
                // PoolInfo, and two new pools don't take the same slot.
                lock (pools) {
                    //find the right PoolInfo in pools[]
                    for (; i < numPools; i++) {
                        // An empty slot means no later slot is filled, so the name is new and gets
                        // this index.
                        if (pools[i] == null || pools[i].name == null) {
                            break;
                        } else if (pools[i].name == name) {
                            pool = pools[i];
                            break;
                        }
                    }
                
                    // if user specified a pool name we don't have configured then error out
                    if (i == numPools) {
                        // Every slot holds a different name, so no room is left for this one.
                        throw new Exception("PoolConfig object constructor: No Pool named " + name + " is defined in the Application configuration file");
                    } else if (pools[i] == null) {
                        //grab parameters from Web.Config for n-th pool
                        AppSettingsReader reader = new AppSettingsReader();

                        // Each setting falls back to a default when it is missing or can't be
                        // read: 2 for the maximum, 0 for the minimum idle count, 0 for the
                        // timeout, which starts no poke thread, and "" for the host.
                        int maxAllocSessions;
                        try {
                            maxAllocSessions = (int)reader.GetValue("mirinia.pool." + name + ".maxAllocSessions", typeof(int));
                        } catch {
                            maxAllocSessions = 2;
                        }

                        int minAvailSessions;
                        try {
                            minAvailSessions = (int)reader.GetValue("mirinia.pool." + name + ".minAvailSessions", typeof(int));
                        } catch {
                            minAvailSessions = 0;
                        }
                    
                        int timeoutMinutes;
                        try {
                            timeoutMinutes = (int)reader.GetValue("mirinia.pool." + name + ".timeoutMinutes", typeof(int));
                        } catch {
                            timeoutMinutes = 0;
                        }

                        string hostName;
                        try {
                            hostName = (string)reader.GetValue("mirinia.pool." + name + ".hostName", typeof(string));
                        } catch {
                            hostName = "";
                        }

                        // PoolInfoFactory is virtual, so a manager subclass can install a PoolInfo
                        // subclass that overrides PokeSession and FreeHeldSession.
                        pools[i] = sm.PoolInfoFactory(name, maxAllocSessions, minAvailSessions, timeoutMinutes, hostName);
                        pool = pools[i];
                    }
                }
            }

            //conveneince properties to make references in SessionManager object more efficient
            public string hostName {
                get { return pool.hostName; }
            }
            public string name {
                get { return pool.name; }
            }
            public int maxAllocSessions {
                get { return pool.maxAllocSessions; }
            }
            public int minAvailSessions {
                get { return pool.minAvailableSessions; }
            }
            public int timeoutMinutes {
                get { return pool.timeoutMinutes; }
            }
        }

        /// <summary>
        /// Carries out one release, expand or stop for a manager on a thread of its own, so the
        /// request thread doesn't wait for the host.
        /// </summary>
        class PooledSession {
            private SessionManager caller;
            public Thread thread;
            private string action;
            public PooledSession(SessionManager caller, string action) {
                this.caller = caller;
                this.action = action;
            }
            /// <summary>
            /// The action string picks the branch; an action matching none of them does nothing.
            /// </summary>
            public void ThreadCode() {
                if (action == DISCONNECT.RELEASE) {
                    try {
                        caller.SessionPreRelease(caller.HostConnection);
                        // A session that is no longer connected is left alone after the
                        // pre-release hook.
                        if (caller.HostConnection.connected) { 
                            // Above the maximum, this session is stopped rather than returned, and
                            // idle extras are trimmed. Example: max 4 with 6 allocated stops this
                            // one and passes 5 to Shrink.
                            if(caller.HostConnection.poolGetAllocCount() > caller.PoolCfg.maxAllocSessions)
                            {
                                int cnt = caller.HostConnection.poolGetAllocCount() - 1;
                                caller.HostConnection.disconnect(DISCONNECT.STOP);
                                Shrink(cnt);
                            }
                            else
                                caller.HostConnection.disconnect(DISCONNECT.RELEASE);
                        }
                    } catch( Exception e) {
                        caller.HostConnection.logText("MIRINIAPool", "RELEASE thread...HostConnection Exception: " + e.Message);
                    }
                } else if (action == "expand") {
                    // We want to have some un-allocated pool sessions so we don't have to wait for a new session to
                    //get ready (IE stare at the screen while nothing happens for waaay too long)
                    for (; caller.HostConnection.poolGetAllocCount() - caller.HostConnection.poolGetActiveCount() < caller.PoolCfg.minAvailSessions;) {
                        
                        // Factory may return a fresh manager to run NewSession for each new
                        // session; when it returns null, the calling manager runs it instead.
                        SessionManager sm = caller.Factory();
                        if(sm == null)
                            sm = caller; //by intializing it with HostConnection information
                        HostConnection localHostConnection = new HostConnection();
                        // The maximum is checked on every pass, so the loop never grows the pool
                        // past it even while the idle count is short. Example: min 2, max 6, alloc
                        // 5, active 4 gives 1 idle, so one session is added; alloc 6 and 2 idle
                        // then end the loop.
                        if (localHostConnection.poolGetAllocCount(caller.PoolCfg.name) >= caller.PoolCfg.maxAllocSessions)
                        {
                            return;
                        }

                        try {
                            string sessionOpts = "newsession:yes";

                            localHostConnection.sessionPool = caller.PoolCfg.name;
                            localHostConnection.hostName = caller.PoolCfg.hostName;

                            if (caller.ConnectSessionOptions != null)
                                sessionOpts += ";" + caller.ConnectSessionOptions;
                            localHostConnection.sessionOptions = sessionOpts;

                            localHostConnection.connect();
                            sm.NewSession(localHostConnection);
                            // Releasing the new session back to the pool leaves it allocated but
                            // idle, which is what raises the idle count the loop tests.
                            localHostConnection.disconnect(DISCONNECT.RELEASE);
                        } catch( Exception e) {
                            // A failed connect is logged and ends the expansion; the next manager
                            // that finds the pool short of idle sessions starts it again.
                            localHostConnection.logText("MIRINIAPool", "MIRINIA Session Manager EXPAND thread...HostConnection Exception: " + e.Message);
                            break;
                        }
                    }
                } else if (action == "stop") {
                    try {                        
                        // Example: 7 allocated before the stop leaves 6 to compare with the
                        // maximum.
                        int allocCount = caller.HostConnection.poolGetAllocCount() - 1;//get count before Stop() which will drop by one
                        
                        caller.SessionPreStop(caller.HostConnection);
                        caller.HostConnection.disconnect(DISCONNECT.STOP);
                        
                        // Only a count still above the maximum triggers trimming of idle sessions.
                        if (allocCount > caller.PoolCfg.maxAllocSessions) {
                            Shrink(allocCount);
                        }
                    } catch( Exception e ) {
                        caller.HostConnection.logText("MIRINIAPool", "MIRINIA Session Manager SHRINK thread...HostConnection Exception: " + e.Message);
                    }
                }
            }
            /// <summary>
            /// Stops idle sessions one at a time until the pool is at its maximum or no idle
            /// session is left. It re-reads both counts from the host on every pass and does not
            /// read the allocCount argument.
            /// </summary>
            private void Shrink(int allocCount) {
                //Note: 
                //We only want to remove EXTRA (unallocated) connections to our session pool - never yank-on an active connection
                HostConnection localHostConnection = new HostConnection();
            
                // Requiring active below allocated means the loop only takes sessions no one
                // holds. Example: max 4, alloc 6, active 4 runs two passes, then alloc 4 ends it.
                while (localHostConnection.poolGetAllocCount(caller.PoolCfg.name) > caller.PoolCfg.maxAllocSessions && localHostConnection.poolGetActiveCount(caller.PoolCfg.name) < localHostConnection.poolGetAllocCount(caller.PoolCfg.name)) {
                    try {
                        localHostConnection.sessionPool = caller.PoolCfg.name;
                        localHostConnection.hostName = caller.PoolCfg.hostName;
                        // The connect takes one pool session for this thread so that it can be
                        // stopped.
                        localHostConnection.connect();
                        // A session the connect has just created skips the pre-stop hook.
                        if ( ! localHostConnection.newSession )
                            caller.SessionPreStop(localHostConnection);
                       
                        localHostConnection.disconnect(DISCONNECT.STOP);
                
                    } catch( Exception e ) {
                        // A failed connect ends the shrink; the next release or stop over the
                        // maximum starts it again.
                        localHostConnection.logText("MIRINIAPool", "MIRINIA Session Manager SHRINK thread...HostConnection Exception: " + e.Message);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Settings and keep-alive thread for one named pool, plus the table of held session keys
        /// that all pools share.
        /// </summary>
        public class PoolInfo {
            /// <summary>
            /// Maps the session key to the time it was reserved. It is shared by all pools and read
            /// by every keep-alive thread, so its writes are synchronized.
            /// </summary>
            public static Hashtable heldSessionKeys;		//shared global among PoolInfo classes
            static PoolInfo() {
                heldSessionKeys = Hashtable.Synchronized(new Hashtable());
            }
            /// <summary>
            /// Called when a held session is reattached, so later pokes stop counting it as held.
            /// </summary>
            public static void FreeHeldSessionKey(string sessionKey) {
                if(heldSessionKeys.ContainsKey(sessionKey))
                    heldSessionKeys.Remove(sessionKey);
            }
            /// <summary>
            /// Reserving the same key again overwrites its start time.
            /// </summary>
            public static void AddHeldSessionKey(string sessionKey) {
                heldSessionKeys[sessionKey] = DateTime.Now;
            }
            public static TimeSpan GetHeldSessionAge(string sessionKey) {
                object held = heldSessionKeys[sessionKey];
                DateTime then = held == null ? DateTime.MinValue : (DateTime)held;
                // A key no longer held, or an entry stored as DateTime.MinValue, yields
                // TimeSpan.MinValue. Any other entry yields its age.
                if (then == DateTime.MinValue)
                    return TimeSpan.MinValue;
                else
                    return DateTime.Now - then;
            }
            /// <summary>
            /// Set only when timeoutMinutes is positive; stays null otherwise.
            /// </summary>
            public Thread pokeThread;
            public string name;
            public string hostName;
            public int maxAllocSessions;
            public int timeoutMinutes;
            public int minAvailableSessions;
            /// <summary>
            /// Once true, CreateSessionManager refuses new managers for this pool.
            /// </summary>
            public bool shuttingDown;

            public PoolInfo(string name, int maxAllocSessions, int minAvailableSessions, int timeoutMinutes, string hostName) {
                this.shuttingDown = false;
                this.name = name;
                this.maxAllocSessions = maxAllocSessions;
                this.minAvailableSessions = minAvailableSessions;
                this.timeoutMinutes = timeoutMinutes;
                this.hostName = hostName;
                // A zero or negative timeout starts no keep-alive thread at all.
                if (timeoutMinutes > 0) {
                    pokeThread = new Thread(new ThreadStart(this.PokeThread));
                    pokeThread.Start();
                }
            }
            /// <summary>
            /// Stops the keep-alive loop when the PoolInfo is finalized, since that loop otherwise
            /// never ends.
            /// </summary>
            ~PoolInfo() {
                if (pokeThread != null)
                    pokeThread.Abort();
            }
            /// <summary>
            /// Every timeoutMinutes it takes and pokes each idle session, then offers every held
            /// key to FreeHeldSession with its age. It ends at once when neither the pool maximum
            /// nor the pooled license count is above zero.
            /// </summary>
            private void PokeThread() {
                int maxAlloc, work, i;
                HostConnection host;
                HostConnection tester = new HostConnection();
            
                // The array holds at most this many connections per cycle, taken from the pool
                // maximum or, failing that, the license count.
                maxAlloc = tester.poolGetMaxCount(name);
                if (maxAlloc == 0)
                    maxAlloc = tester.sessionPooledLicenses;
                if (maxAlloc == 0)
                    return;

                HostConnection[] alloc = new HostConnection[maxAlloc];

                while (true) {
                    // Example: timeoutMinutes 5 sleeps 300000 ms between cycles.
                    Thread.Sleep(this.timeoutMinutes * 60000);	// sleep until next poke time
                    
                    // try to open enough sessions to make sure none are idle too long
                    work = 0;
                    // Held keys count alongside active sessions, so a reserved session is not
                    // taken for a poke. Example: allocated 5, active 2, one held key opens two
                    // connections; active then reaches 4 and 4 plus 1 ends the loop.
                    int active = tester.poolGetActiveCount(name);
                    int allocated = tester.poolGetAllocCount(name);
                    while (active + heldSessionKeys.Count < allocated) {
                        // Each connection stays open until the send loop, so every connect takes a
                        // different idle session.
                        host = alloc[work] = new HostConnection();
                        try {
                            host.sessionPool = name;
                            host.hostName = hostName;
                            // No retries, so a pool with no idle session left fails fast and ends
                            // this cycle's search.
                            host.connectRetries = 0;
                            host.connect();
                            work++;
                        } catch (Exception) {
                            // Something went wrong, but don't try too often
                            break;
                        }

                        // Counts are re-read from the host because each connect changes the active
                        // count.
                        active = tester.poolGetActiveCount(name);
                        allocated = tester.poolGetAllocCount(name);
                    }
                    // send the pings & release the connections
                    for (i = 0; i < work; i++) {
                        // Only the connections that connected are poked; work counts them.
                        host = alloc[i];
                        PokeSession(host);
                        // Each poked session goes back to the pool as idle.
                        host.disconnect(DISCONNECT.RELEASE);
                    }

                    string[] keys;

                    // The age passed in is measured from the time AddHeldSessionKey stored, so an
                    // override can decide whether a hold has gone on too long.
                    if (heldSessionKeys.Count > 0) {
                        // The keys are copied first because a FreeHeldSession override may remove
                        // entries from the table while this loop runs; no request thread writes
                        // to it during the copy.
                        lock (heldSessionKeys.SyncRoot) {
                            keys = new string[heldSessionKeys.Count];
                            heldSessionKeys.Keys.CopyTo(keys, 0);	//copy keys safely for bulk removals
                        }
                        foreach (string key in keys)
                            FreeHeldSession(key,GetHeldSessionAge(key));
                    }
                }
            }
            /// <summary>
            /// Called once per idle session on each keep-alive cycle while that session is
            /// connected.
            /// </summary>
            public virtual void PokeSession(HostConnection oHost) {
				// Virtual method meant to be overridden by a user function
            }
            /// <summary>
            /// Called for every held key on every keep-alive cycle, whether or not the key belongs
            /// to this pool.
            /// </summary>
            public virtual void FreeHeldSession(string sessionKey, TimeSpan age) {
				// Virtual method meant to be overridden by a user function
            }
        }

        /// <summary>
        /// Basic stops one idle session; HalveAvailable stops half of the idle sessions plus one.
        /// </summary>
        public enum ReductionAlgorithms {Basic,HalveAvailable};
        /// <summary>
        /// Stops as many idle sessions as the chosen algorithm gives, taking each one from
        /// GetSession.
        /// </summary>
        public abstract class PoolReducer
        {
            private IFSCPoolReduction session;
            /// <summary>
            /// Returns the number of sessions it stopped, which is 0 when the pool has no idle
            /// session.
            /// </summary>
            public int Reduce( string PoolName, ReductionAlgorithms Algorithm  )
            {	
                int work; 
                ReductionAlgorithm RA = new ReductionAlgorithm(PoolName,Algorithm); 

                work = RA.ReduceBy(  ) ;
                for ( int i = 0; i < work; i++ )
                {
                    // GetSession returns null unless overridden, so a subclass must supply a
                    // session on each call whenever work is above zero.
                    session = GetSession(  ) ;
                    session.Stop(  ) ;
                    session = null ;	
                }
       
                return work ;	
            }
            /// <summary>
            /// Meant to return a connected pool session for Reduce to stop.
            /// </summary>
            public virtual IFSCPoolReduction GetSession(  )
            {
                return null ;
            }
        }
        /// <summary>
        /// Turns a pool's current counts into the number of sessions to stop.
        /// </summary>
        class ReductionAlgorithm
        {
            private string pool;
            private ReductionAlgorithms algorithm;
            public ReductionAlgorithm( string PoolName, ReductionAlgorithms Algorithm )
            {
                pool = PoolName ;
                algorithm = Algorithm ;
            }
            /// <summary>
            /// Idle is allocated minus active, read once from the host.
            /// </summary>
            public int ReduceBy(  )
            {
                int work = 0 ;
                HostConnection hc ;
                hc = new HostConnection(  ) ;

                int alloc = hc.poolGetAllocCount( pool ) ;
                int active = hc.poolGetActiveCount( pool ) ;
                int unallocated = alloc - active ;

                switch( algorithm )
                {
                    case ReductionAlgorithms.Basic:
                        if( unallocated > 0)
                            work = 1;
                        break;
                    case ReductionAlgorithms.HalveAvailable:
                        // Example: 5 idle gives 5/2+1 = 3 sessions to stop; 1 idle gives 1; 0 idle
                        // gives 0.
                        if( unallocated > 0)
                            work = (unallocated/2)+1;
                        break;
                    // Reached only by an enum value cast from an integer outside the two names.
                    default:
                        if(hc != null)
                            hc = null;
                        throw new Exception("Unknown reduction algorithm.");
                }					
                hc = null;
                return work;
            }
        }

	/// <summary>
	/// Base for application session classes. It holds one HostConnection and its pool config, and
	/// the virtual hooks run at creation, release and stop.
	/// </summary>
	public abstract class SessionManager : IFSCPoolReduction {
            private PoolConfig poolCfg;
            /// <summary>
            /// Null after a shutdown request; set but not connected when the connect fails.
            /// </summary>
            private HostConnection oHost;
            /// <summary>
            /// Holds the failure message instead of throwing from the constructor; it stays null on
            /// success.
            /// </summary>
            private string connectError;
            
            /// <summary>
            /// A session still connected when the manager is collected goes back to the pool rather
            /// than being lost.
            /// </summary>
            ~SessionManager() {
                if (oHost != null && oHost.connected)
                    oHost.disconnect(DISCONNECT.RELEASE);
            }
            
            /// <summary>
            /// Overridden to give the expand thread a fresh manager for running NewSession.
            /// </summary>
            public virtual SessionManager Factory() {
                return null;
            }
            
            /// <summary>
            /// Non-null values are appended to the connect options; the expand thread adds them
            /// after "newsession:yes".
            /// </summary>
            public virtual string ConnectSessionOptions {
                get { return null; }
            }
            
            public SessionManager() {
            }
            
            /// <summary>
            /// The pool comes from the reattached connection, not from the caller.
            /// </summary>
            public SessionManager(string sessionKey) {
            //  Reattach to a previously held session based on session key
                //set up pool parameters from global configuration
                this.connectError = null;
                try {
                    this.oHost = new HostConnection();
                    this.oHost.sessionKey = sessionKey;
                    oHost.connect();
                    //clean up held session management (taken off hold)
                    PoolInfo.FreeHeldSessionKey(sessionKey);
                    // This runs after the connect and the key release, so a failed connect leaves
                    // poolCfg null and the key still held.
                    this.poolCfg = new PoolConfig(oHost.sessionPool, this);
                } catch( Exception e ) {
                    this.connectError = e.Message;
                }
            }
            
            /// <summary>
            /// The same as the three-argument form with expand set to true.
            /// </summary>
            public SessionManager(string name, int retrySeconds) {
                CreateSessionManager(name,retrySeconds,true);
            }
            public SessionManager(string name, int retrySeconds, bool expand) {
                    CreateSessionManager(name,retrySeconds,expand);
            }
            /// <summary>
            /// Looks up the pool, connects with retries, runs NewSession on a new session, then may
            /// start an expand thread. A retrySeconds of -1 shuts the pool down instead of
            /// connecting.
            /// </summary>
            private void CreateSessionManager(string name, int retrySeconds, bool expand) {
                this.connectError = null;
                int minAvail;
                
                //set up pool parameters from global configuration
                try {
                    this.poolCfg = new PoolConfig(name, this);
                    // Managers created after a shutdown get an error here and no connection.
                    if ( this.poolCfg.pool.shuttingDown ) {
                        this.connectError = "Cannot connect to pooled session " + name + ": system is shutting-down";
                        return;
                    }
                    this.oHost = new HostConnection();
                    oHost.sessionPool = name;
                    oHost.hostName = poolCfg.hostName;
                    // The shutdown blocks this constructor until every session in the pool has
                    // been stopped.
                    if (retrySeconds == -1) {
                        Shutdown();
                        oHost = null;
                        return;
                    }
                    
                    if (ConnectSessionOptions != null)
                        oHost.sessionOptions = ConnectSessionOptions;
                    
                    // Example: retrySeconds 10 gives 50 retries at 200 ms, roughly ten seconds of
                    // waiting.
                    oHost.connectRetries = retrySeconds * 5;	//retries at 200ms intervals
                    oHost.connectRetryDelay = 200;
                    oHost.connect();
                } catch( Exception e ) {
                    this.connectError = e.Message;
                    return;
                }
                
                // NewSession runs only for a session the host created for this connect, so a
                // reused session keeps its state.
                if (oHost.newSession) {
                    NewSession(this.oHost);
                }
                
                // The expand thread starts only if the pool has fewer idle sessions than the
                // minimum and is below the maximum. Example: min 2, max 6, alloc 4, active 3
                // starts it.
                if (expand) {
                    minAvail = oHost.poolGetAllocCount() - oHost.poolGetActiveCount();
                    if ( (minAvail < poolCfg.minAvailSessions) && (oHost.poolGetAllocCount() < poolCfg.maxAllocSessions) ) {
                        PooledSession p = new PooledSession(this, "expand" );
                        p.thread = new Thread(new ThreadStart(p.ThreadCode));
                        p.thread.Start();
                    }
                }
            }
            /// <summary>
            /// Marks the pool as shutting down, then stops idle sessions until none are allocated,
            /// so it waits for active users to release theirs.
            /// </summary>
            private void Shutdown () {
                try {
                    poolCfg.pool.shuttingDown = true; 
                    while (oHost.poolGetAllocCount() > 0) {
                        int minAvail = oHost.poolGetAllocCount() - oHost.poolGetActiveCount();
                        if (minAvail > 0) {
                            // The connect takes one idle session so that it can be stopped.
                            oHost.connect();
                            SessionPreStop(oHost);
                            oHost.disconnect(DISCONNECT.STOP);
                        } else {
                            // With none idle, it waits 400 ms for a user to release a session
                            // before checking again.
                            Thread.Sleep(400);
                        }
                    }
                } catch( Exception e ) {
                    // Any failure ends the shutdown and leaves the pool flagged as shutting down.
                    this.connectError = "Shutdown Exception: " + e.Message;
                }
            }

            public string ConnectError {
                get { return connectError; }
            }

            /// <summary>
            /// Returns true at once; the release, and any trimming above the maximum, happen later
            /// on a separate thread.
            /// </summary>
            public bool Release() {
                PooledSession pooledSession = new PooledSession(this, DISCONNECT.RELEASE);
                pooledSession.thread = new Thread(new ThreadStart(pooledSession.ThreadCode));
                pooledSession.thread.Start();
                return true;
            }
            
            /// <summary>
            /// Detaches from the session without returning it to the pool and records the key with
            /// the current time. Passing the key to the session-key constructor reattaches to it.
            /// </summary>
            public string Reserve() {
                string sessionKey = this.oHost.sessionKey;
                if (this.oHost.connected) {
                    this.oHost.disconnect(DISCONNECT.RESERVE);
                    PoolInfo.AddHeldSessionKey(sessionKey);
                    return sessionKey;
                }
                // A manager whose connect failed or that has already disconnected can't reserve.
                throw new Exception("SessionManager.Reserve() - No active HostConnection");
            }
            
            /// <summary>
            /// Stops the session on a separate thread, runs SessionPreStop first, then trims the
            /// pool if it is still above the maximum.
            /// </summary>
            public void Stop() {
                PooledSession pooledSession = new PooledSession(this, DISCONNECT.STOP);
                pooledSession.thread = new Thread(new ThreadStart(pooledSession.ThreadCode));
                pooledSession.thread.Start();
            }
            
            internal PoolConfig PoolCfg {
                get { return this.poolCfg; }
            }
            
            public HostConnection HostConnection {
                get { return this.oHost; }
            }
            
            /// <summary>
            /// Fetches the screen from the connection on every read.
            /// </summary>
            public HostScreen HostScreen {
                get { return this.oHost.getScreen(); }
            }
            
            /// <summary>
            /// Runs once for each session the host newly creates, from the constructor or from the
            /// expand thread.
            /// </summary>
            public virtual void NewSession(HostConnection oHost) {
            }
            /// <summary>
            /// Called only when PoolConfig fills a new slot, so it runs once for each pool name.
            /// </summary>
            public virtual PoolInfo PoolInfoFactory(string name, int maxAllocSessions, int minAvailableSessions, int timeoutMinutes, string hostName) {
                return new PoolInfo(name, maxAllocSessions, minAvailableSessions, timeoutMinutes, hostName);
            }
            /// <summary>
            /// Runs on the release thread before the session goes back to the pool.
            /// </summary>
            public virtual void SessionPreRelease(HostConnection oHost) {}
            /// <summary>
            /// Runs before a session is stopped by Stop, by Shrink or by Shutdown.
            /// </summary>
            public virtual void SessionPreStop(HostConnection oHost) {}

        }

	/// <summary>
	/// The members PoolReducer and the session threads call on a session; SessionManager supplies
	/// them.
	/// </summary>
	public interface IFSCPoolReduction
        {    		
            void Stop(  );
            void NewSession( HostConnection oHost );
            void SessionPreRelease( HostConnection oHost );
            void SessionPreStop( HostConnection oHost );
        }
    }
}
