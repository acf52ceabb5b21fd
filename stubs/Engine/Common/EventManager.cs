// Stand-in of the game: tick listeners, delayed callbacks and the common event manager, written from the add-on's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.Common
{
    public class GameTickListener
    {
        public Action<float> Handler;
        public int Millisecondinterval;
        public long ListenerId;
        public long LastUpdateMilliseconds;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggered(long ellapsedMilliseconds)
        {
            float dt = (ellapsedMilliseconds - LastUpdateMilliseconds) / 1000f;
            LastUpdateMilliseconds = ellapsedMilliseconds;
            Handler(dt);
        }
    }

    public class GameTickListenerBlock
    {
        public Action<IWorldAccessor, BlockPos, float> Handler;
        public IWorldAccessor World;
        public BlockPos Pos;
        public int Millisecondinterval;
        public long ListenerId;
        public long LastUpdateMilliseconds;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggered(long ellapsedMilliseconds)
        {
            float dt = (ellapsedMilliseconds - LastUpdateMilliseconds) / 1000f;
            LastUpdateMilliseconds = ellapsedMilliseconds;
            Handler(World, Pos, dt);
        }
    }

    public class DelayedCallback
    {
        public Action<float> Handler;
        public long CallAtEllapsedMilliseconds;
        public long StartedAtEllapsedMilliseconds;
        public long ListenerId;
    }

    /// <summary>Keeps the tick listeners and delayed callbacks of one side; the side's loop calls TriggerGameTick.</summary>
    public abstract class EventManager
    {
        public Dictionary<long, GameTickListener> GameTickListeners = new Dictionary<long, GameTickListener>();
        public Dictionary<long, GameTickListenerBlock> GameTickListenersBlock = new Dictionary<long, GameTickListenerBlock>();
        public Dictionary<long, DelayedCallback> DelayedCallbacks = new Dictionary<long, DelayedCallback>();
        protected long listenerId;

        public abstract ILogger Logger { get; }
        public abstract long InWorldEllapsedMs { get; }

        /// <summary>Calls each subscriber of an event in turn; one that throws is logged and skipped.</summary>
        protected void Each<T>(T handlers, string name, Action<T> call) where T : Delegate
        {
            if (handlers == null) return;
            foreach (T d in handlers.GetInvocationList())
            {
                try { call(d); }
                catch (Exception e) { Logger.Error("Exception thrown during handling event {0}. Will skip over: {1}", name, e); }
            }
        }

        public long AddGameTickListener(Action<float> handler, int millisecondInterval, int initialDelayOffsetMs = 0)
        {
            long id = ++listenerId;
            GameTickListeners[id] = new GameTickListener
            {
                Handler = handler, Millisecondinterval = millisecondInterval, ListenerId = id,
                LastUpdateMilliseconds = InWorldEllapsedMs + initialDelayOffsetMs
            };
            return id;
        }

        public long AddGameTickListener(Action<IWorldAccessor, BlockPos, float> handler, IWorldAccessor world, BlockPos pos, int millisecondInterval, int initialDelayOffsetMs = 0)
        {
            long id = ++listenerId;
            GameTickListenersBlock[id] = new GameTickListenerBlock
            {
                Handler = handler, World = world, Pos = pos.Copy(), Millisecondinterval = millisecondInterval, ListenerId = id,
                LastUpdateMilliseconds = InWorldEllapsedMs + initialDelayOffsetMs
            };
            return id;
        }

        public void RemoveGameTickListener(long id)
        {
            if (!GameTickListeners.Remove(id)) GameTickListenersBlock.Remove(id);
        }

        public long AddDelayedCallback(Action<float> handler, long millisecondDelay)
        {
            long id = ++listenerId;
            long now = InWorldEllapsedMs;
            DelayedCallbacks[id] = new DelayedCallback { Handler = handler, ListenerId = id, StartedAtEllapsedMilliseconds = now, CallAtEllapsedMilliseconds = now + millisecondDelay };
            return id;
        }

        public void RemoveDelayedCallback(long id) => DelayedCallbacks.Remove(id);

        /// <summary>Fires every listener whose interval has passed and every callback that is due.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TriggerGameTick(long ellapsedMilliseconds, IWorldAccessor world)
        {
            foreach (var l in GameTickListeners.Values.ToArray())
            {
                if (ellapsedMilliseconds - l.LastUpdateMilliseconds < l.Millisecondinterval || !GameTickListeners.ContainsKey(l.ListenerId)) continue;
                try { l.OnTriggered(ellapsedMilliseconds); }
                catch (Exception e) { Logger.Error("Exception in game tick listener {0}: {1}", l.Handler?.Method.Name, e); }
            }
            foreach (var l in GameTickListenersBlock.Values.ToArray())
            {
                if (ellapsedMilliseconds - l.LastUpdateMilliseconds < l.Millisecondinterval || !GameTickListenersBlock.ContainsKey(l.ListenerId)) continue;
                try { l.OnTriggered(ellapsedMilliseconds); }
                catch (Exception e) { Logger.Error("Exception in block tick listener at {0}: {1}", l.Pos, e); }
            }
            foreach (var c in DelayedCallbacks.Values.Where(c => c.CallAtEllapsedMilliseconds <= ellapsedMilliseconds).ToArray())
            {
                if (!DelayedCallbacks.Remove(c.ListenerId)) continue;
                try { c.Handler((ellapsedMilliseconds - c.StartedAtEllapsedMilliseconds) / 1000f); }
                catch (Exception e) { Logger.Error("Exception in delayed callback {0}: {1}", c.Handler?.Method.Name, e); }
            }
        }
    }
}
