/*
 * Holds the transfer state of one numbered channel: incoming and outgoing state, CRC32 values,
 * file streams, file names and sizes, and two DynamicBuffer instances taken from the Ninject
 * kernel. The static FileReadLocks and FileWriteLocks dictionaries are shared by every channel and
 * keyed by file name. Dispose removes this channel's outgoing and incoming names from them, then
 * closes the streams and buffers. ChannelIsReadyForOutgoingTransmission both tests and claims
 * readiness, so every true read moves the timing state forward.
 */
using AsyncSocketHandlerLib.Enums;
using FrameworkClasses.Buffers;
using Ninject;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;

namespace GaldaTro.Orilla.Common.Models.Protocols
{
	[DebuggerDisplay("Channel {Channel} ({ChannelName})")]
	public class MpxChannelData : IDisposable
	{
		/// <summary>
		/// These dictionaries are static and shared by every channel; Dispose only removes entries,
		/// by file name, so two channels using one name share a single entry.
		/// </summary>
		public static ConcurrentDictionary<string, bool> FileReadLocks { get; private set; }

		public static ConcurrentDictionary<string, bool> FileWriteLocks { get; private set; }

		public MpxSocketHandlerChannelState IncomingState;

		public MpxSocketHandlerChannelState OutgoingState;

		public uint IncomingCrc32;

		public uint OutgoingCrc32;

		public readonly int Channel;

		public long OutgoingStreamSize;

		public long IncomingStreamSize;

		public FileStream OutgoingStream;

		public FileStream IncomingStream;

		public DynamicBuffer OutgoingCompressionBuffer;

		public DynamicBuffer IncomingDecompressionBuffer;

		public string OutgoingFileName;

		public string IncomingFileName;

		public long IncomingBytesLeft;

		private DateTime _lastTransmission = DateTime.MinValue;

		private bool _outgoingTransferWasIdle;

		static MpxChannelData()
		{
			FileReadLocks = new ConcurrentDictionary<string, bool>();
			FileWriteLocks = new ConcurrentDictionary<string, bool>();
		}

		public MpxChannelData(IKernel kernel, int channel)
		{
			OutgoingCompressionBuffer = kernel.Get<DynamicBuffer>();
			IncomingDecompressionBuffer = kernel.Get<DynamicBuffer>();
			Channel = channel;
		}

		public void Dispose()
		{
			Dispose(true);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (!string.IsNullOrWhiteSpace(OutgoingFileName))
					FileReadLocks.TryRemove(OutgoingFileName, out var _);
				if (!string.IsNullOrWhiteSpace(IncomingFileName))
					FileWriteLocks.TryRemove(IncomingFileName, out var _);
				if (OutgoingStream != null)
				{
					OutgoingStream.Close();
					OutgoingStream = null;
				}
				if (IncomingStream != null)
				{
					IncomingStream.Close();
					IncomingStream = null;
				}
				if (IncomingDecompressionBuffer != null)
				{
					IncomingDecompressionBuffer.Dispose();
					IncomingDecompressionBuffer = null;
				}
				if (OutgoingCompressionBuffer != null)
				{
					OutgoingCompressionBuffer.Dispose();
					OutgoingCompressionBuffer = null;
				}
			}
		}

		~MpxChannelData()
		{
			// With false nothing runs, because all cleanup sits in the disposing branch.
			Dispose(false);
		}

		public string ChannelName
		{
			get
			{
				// Odd numbers give normal and even ones, zero included, give priority; for
				// example, 3 is normal and 4 is priority.
				return Channel % 2 != 0 ? "normal" : "priority";
			}
		}

		public void ForceUnIdle()
		{
			_outgoingTransferWasIdle = false;
		}

		public bool ChannelIsReadyForOutgoingTransmission
		{
			get
			{
				// A single read both tests and claims. It returns true only when OutgoingState is
				// at its default and, if the channel was marked idle, more than 5 seconds have
				// passed since the last transmission. A true result sets that idle mark, so an
				// immediate second read returns false until 5 seconds pass or
				// SetOutgoingActivityState(true) or ForceUnIdle clears the mark.
				var result = OutgoingState == default(MpxSocketHandlerChannelState) && DateTime.UtcNow - _lastTransmission > (_outgoingTransferWasIdle ? TimeSpan.FromSeconds(5) : TimeSpan.Zero);
				if (result)
				{
					_lastTransmission = DateTime.UtcNow;
					_outgoingTransferWasIdle = true;
				}
				return result;
			}
		}

		public void SetOutgoingActivityState(bool nowActive)
		{
			this._lastTransmission = DateTime.UtcNow;
			// Passing true lets the next readiness check succeed at once; passing false makes it
			// wait 5 seconds from now.
			this._outgoingTransferWasIdle = !nowActive;
		}

		public string GetChannelInfo()
		{
			var stateString = $"in/out: {IncomingState}/{OutgoingState}";
			// For example, channel 3 yields "3 - normal - in/out: <in>/<out> - ", including the
			// trailing separator.
			var result = $"{Channel} - {ChannelName} - {stateString} - ";
			return result;
		}
	}
}
