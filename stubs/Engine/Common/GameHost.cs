// Stand-in of the game: the host that runs server and client on one game thread, written from the add-on's calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.Client.NoObf;
using Vintagestory.GameContent;
using Vintagestory.Server;

namespace Vintagestory.Common
{
    /// <summary>Starts the game in one process and runs it on its own game thread: a server tick every ~33 ms, a client frame every ~16 ms.</summary>
    public sealed class GameHost : IDisposable
    {
        public const string PlayerUid = "localplayer", PlayerName = "Player";
        public const int ServerTickMs = 33, ClientFrameMs = 16;
        public ServerMain Server;
        public ClientMain Client;
        public ServerPlayer LocalPlayer;
        private Thread thread;
        private volatile bool stopping;
        private readonly ConcurrentQueue<(Action action, ManualResetEventSlim done, ExceptionDispatchInfo[] error)> tasks = new();
        private readonly AutoResetEvent wake = new AutoResetEvent(false);

        public static GameHost Start(string dataPath, string addonRoot, bool dedicated, IEnumerable<string> worldLines)
        {
            GamePaths.DataPath = dataPath;
            Directory.CreateDirectory(GamePaths.ModConfig);
            Directory.CreateDirectory(GamePaths.Logs);
            Lang.LoadAssets(Path.Combine(addonRoot, "assets"));
            var host = new GameHost();
            host.thread = new Thread(host.Loop) { Name = "game", IsBackground = true };
            host.thread.Start();
            host.Invoke(() =>
            {
                host.Server = new ServerMain(addonRoot, dedicated);
                host.Server.Start(worldLines);
                if (dedicated) return;
                host.Client = new ClientMain(host);
                host.Server.BlockSent = host.Client.CopyBlockFromServer;
                host.Server.ChunkSent = host.Client.CopyChunkFromServer;
                host.Client.Start();
                host.SendEntities();
                host.LocalPlayer = host.Server.JoinPlayer(PlayerUid, PlayerName);
            });
            return host;
        }

        /// <summary>The client gets its copy of each creature of the server, with a shape renderer.</summary>
        private void SendEntities()
        {
            // The client's copies are built here straight from the server's entities, not from
            // spawn packets as in the game; only id, code, position, selection box, behaviours and
            // an animation manager are carried over.
            foreach (var se in Server.LoadedEntities.Values)
            {
                var e = (Entity)Activator.CreateInstance(se.GetType());
                e.EntityId = se.EntityId;
                e.Code = se.Code;
                e.Api = Client.Api;
                e.World = Client;
                e.Pos.X = se.Pos.X; e.Pos.Y = se.Pos.Y; e.Pos.Z = se.Pos.Z;
                e.SelectionBox = se.SelectionBox;
                foreach (var b in se.SidedBehaviors) e.SidedBehaviors.Add((EntityBehavior)Activator.CreateInstance(b.GetType(), e));
                if (se.AnimManager != null)
                {
                    var anim = new AnimationManager();
                    anim.Init(Client.Api, e);
                    e.AnimManager = anim;
                }
                e.IsRendered = true;
                Client.LoadedEntities[e.EntityId] = e;
                Client.EntityRenderers[e.EntityId] = new EntityShapeRenderer(e, Client.Api);
            }
        }

        /// <summary>
        /// Server ticks and client frames take turns on this one thread, so neither runs while the
        /// other does; in the game, server and client run on threads of their own.
        /// </summary>
        private void Loop()
        {
            var sw = Stopwatch.StartNew();
            long nextTick = 0, nextFrame = 0, lastFrame = 0;
            while (!stopping)
            {
                while (tasks.TryDequeue(out var t))
                {
                    try { t.action(); }
                    catch (Exception e) { t.error[0] = ExceptionDispatchInfo.Capture(e); }
                    t.done.Set();
                }
                long now = sw.ElapsedMilliseconds;
                if (Server != null && now >= nextTick)
                {
                    nextTick = now + ServerTickMs;
                    try { Server.Process(); }
                    catch (Exception e) { Server.Logger.Error("Exception in server tick: {0}", e); }
                }
                if (Client != null && now >= nextFrame)
                {
                    nextFrame = now + ClientFrameMs;
                    float dt = (now - lastFrame) / 1000f;
                    lastFrame = now;
                    try { Client.Frame(dt); }
                    catch (Exception e) { Server.Logger.Error("Exception in client frame: {0}", e); }
                }
                wake.WaitOne(1);
            }
        }

        /// <summary>Runs the action on the game thread and waits for it; its exception is rethrown here.</summary>
        public void Invoke(Action a)
        {
            if (Thread.CurrentThread == thread) { a(); return; }
            if (stopping) throw new ObjectDisposedException(nameof(GameHost));
            var done = new ManualResetEventSlim();
            var error = new ExceptionDispatchInfo[1];
            tasks.Enqueue((a, done, error));
            wake.Set();
            done.Wait();
            error[0]?.Throw();
        }

        public void Wait(double seconds) => Thread.Sleep(TimeSpan.FromSeconds(seconds));

        /// <summary>".cmd args": a client chat command of the local player; returns the reply.</summary>
        public string ClientCommand(string line)
        {
            if (Client == null) return "no client side on a dedicated server";
            string reply = null;
            Invoke(() => reply = Client.ExecuteCommand(line));
            return reply;
        }

        /// <summary>"/cmd args": sent by the local player to the server (on a dedicated server: the console); returns the chat it got back.</summary>
        public string ServerCommand(string line)
        {
            string reply = null;
            Invoke(() =>
            {
                if (LocalPlayer == null)
                {
                    reply = Server.ExecuteCommand(line.TrimStart('/'), null).StatusMessage;
                    return;
                }
                LocalPlayer.BeginCapture();
                try
                {
                    var packet = new Packet_Client { Id = Packet_Client.ChatLineId, Chatline = new Packet_ChatLine { Message = line } };
                    Server.HandleClientPacket_mainthread(new ReceivedClientPacket { client = LocalPlayer, packet = packet });
                    Server.SendDirtyBlocks();
                }
                finally { reply = LocalPlayer.EndCapture(); }
            });
            return reply;
        }

        /// <summary>"chisel X Y Z ...": edits the server world; the client gets the block.</summary>
        public string Chisel(string line)
        {
            string reply = null;
            Invoke(() =>
            {
                reply = Server.Chisel(line);
                Server.SendDirtyBlocks();
            });
            return reply;
        }

        public bool Hotkey(string code)
        {
            bool pressed = false;
            if (Client != null) Invoke(() => pressed = Client.Api.Input is InputAPI input && input.TriggerHotKey(code));
            return pressed;
        }

        public void Dispose()
        {
            if (stopping) return;
            Invoke(() =>
            {
                Client?.Dispose();
                Server?.Dispose();
            });
            stopping = true;
            wake.Set();
            thread.Join();
        }
    }
}
