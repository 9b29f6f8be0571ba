// Part of the working replacement of the maker's socket-server library: a stream that hands out already received bytes before the socket's.

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace AsyncSocketHandlerLib.Handlers
{
    /// <summary>
    /// Reads the given bytes first and then from the inner stream; writes go to the inner stream.
    /// Used under a TLS stream when the first bytes of the handshake were already received.
    /// </summary>
    internal sealed class PrefixedStream : Stream
    {
        private readonly Stream _inner;
        private readonly byte[] _prefix;
        private int _prefixOffset;

        public PrefixedStream(Stream inner, byte[] prefix)
        {
            this._inner = inner;
            this._prefix = prefix ?? new byte[0];
        }

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return this.TryReadPrefix(buffer, offset, count, out var read) ? read : this._inner.Read(buffer, offset, count);
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            return this.TryReadPrefix(buffer, offset, count, out var read) ? Task.FromResult(read) : this._inner.ReadAsync(buffer, offset, count, cancellationToken);
        }

        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            return ToApm(this.ReadAsync(buffer, offset, count, CancellationToken.None), callback, state);
        }

        public override int EndRead(IAsyncResult asyncResult)
        {
            return ((Task<int>)asyncResult).GetAwaiter().GetResult();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            this._inner.Write(buffer, offset, count);
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            return this._inner.WriteAsync(buffer, offset, count, cancellationToken);
        }

        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            return ToApm(this.WriteAsync(buffer, offset, count, CancellationToken.None).ContinueWith(t => { t.GetAwaiter().GetResult(); return 0; }, TaskScheduler.Default), callback, state);
        }

        public override void EndWrite(IAsyncResult asyncResult)
        {
            ((Task<int>)asyncResult).GetAwaiter().GetResult();
        }

        public override void Flush()
        {
            this._inner.Flush();
        }

        public override Task FlushAsync(CancellationToken cancellationToken)
        {
            return this._inner.FlushAsync(cancellationToken);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this._inner.Dispose();
            }

            base.Dispose(disposing);
        }

        private bool TryReadPrefix(byte[] buffer, int offset, int count, out int read)
        {
            read = Math.Min(count, this._prefix.Length - this._prefixOffset);
            if (read <= 0)
            {
                return false;
            }

            Buffer.BlockCopy(this._prefix, this._prefixOffset, buffer, offset, read);
            this._prefixOffset += read;
            return true;
        }

        private static IAsyncResult ToApm(Task<int> task, AsyncCallback callback, object state)
        {
            var completion = new TaskCompletionSource<int>(state);
            task.ContinueWith(
                t =>
                {
                    if (t.IsFaulted)
                    {
                        completion.TrySetException(t.Exception.InnerExceptions);
                    }
                    else if (t.IsCanceled)
                    {
                        completion.TrySetCanceled();
                    }
                    else
                    {
                        completion.TrySetResult(t.Result);
                    }

                    callback?.Invoke(completion.Task);
                },
                TaskScheduler.Default);
            return completion.Task;
        }
    }
}
