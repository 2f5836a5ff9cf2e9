// Plain stand-in for the game's engine and networking: the Unity, TextMeshPro, Hazel, InnerNet and
// IL2CPP interop types that the plug-in names, each in its plainest working form.
using System;
using System.Collections.Generic;
using System.IO;
using Hazel;

namespace UnityEngine
{
    public static class Random
    {
        private static readonly System.Random Source = new();

        public static int Range(int minInclusive, int maxExclusive) => Source.Next(minInclusive, maxExclusive);
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public override string ToString() => $"RGBA({r:0.00}, {g:0.00}, {b:0.00}, {a:0.00})";
    }

    public enum KeyCode
    {
        None,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        /// <summary>
        /// The key that the host program presses for the current frame, None between frames.
        /// </summary>
        public static KeyCode KeyDownThisFrame;

        public static bool GetKeyDown(KeyCode key) => key != KeyCode.None && key == KeyDownThisFrame;
    }
}

namespace TMPro
{
    public class TextMeshPro
    {
        public string text;
        public UnityEngine.Color color;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>
    {
    }
}

namespace Hazel
{
    public enum SendOption : byte
    {
        None,
        Reliable
    }

    public class MessageWriter
    {
        public readonly uint TargetNetId;
        public readonly byte CallId;
        public readonly List<byte> Payload = new();

        public MessageWriter(uint targetNetId, byte callId)
        {
            TargetNetId = targetNetId;
            CallId = callId;
        }

        public void Write(byte value) => Payload.Add(value);
    }

    public class MessageReader
    {
        private readonly byte[] buffer;
        private int position;

        public MessageReader(byte[] buffer)
        {
            this.buffer = buffer;
        }

        public byte ReadByte()
        {
            if (position >= buffer.Length)
            {
                throw new EndOfStreamException("The message has no more bytes.");
            }
            return buffer[position++];
        }
    }
}

namespace InnerNet
{
    public enum NetworkModes
    {
        LocalGame,
        OnlineGame,
        FreePlay
    }

    public class InnerNetClient
    {
        public NetworkModes NetworkMode;
        public bool AmHost;
        public bool IsGamePublic;
        public int GameId;
        public int HostId;
        public bool IsGameOver;

        public MessageWriter StartRpcImmediately(uint targetNetId, byte callId, SendOption option) =>
            new(targetNetId, callId);

        /// <summary>
        /// Sends the message: prints it as the host program's rpc command takes it, the sender
        /// named by the player that owns the net id.
        /// </summary>
        public void FinishRpcImmediately(MessageWriter writer)
        {
            PlayerControl sender = PlayerControl.AllPlayerControls.Find(player => player.NetId == writer.TargetNetId);
            Console.WriteLine(
                $"[Hazel] Sent on net id {writer.TargetNetId}: " +
                $"rpc {sender?.Data.PlayerName ?? writer.TargetNetId.ToString()} {writer.CallId} {string.Join(" ", writer.Payload)}");
        }
    }
}
