// Stand-in for the ServiceStack package (not served here): server events, a text/event-stream per subscriber, by channel.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using ServiceStack.Text;

namespace ServiceStack
{
    public interface IServerEvents
    {
        Task NotifyChannelAsync(string channel, object message, CancellationToken token = default);
    }

    public class ServerEventsFeature : IPlugin
    {
        public void Register(AppHostBase appHost)
        {
            var events = new MemoryServerEvents();
            appHost.Container.AddSingleton<IServerEvents>(events);
            appHost.RawHttpHandlers["/event-stream"] = events.SubscribeAsync;
        }
    }

    internal class MemoryServerEvents : IServerEvents
    {
        private readonly ConcurrentDictionary<string, (string[] Channels, Channel<string> Queue)> _subscriptions = new ConcurrentDictionary<string, (string[], Channel<string>)>();
        private long _lastId;

        private string Frame(string selector, object message) =>
            $"id: {Interlocked.Increment(ref _lastId)}\ndata: {selector} {JsonSerializer.SerializeToString(message, message.GetType())}\n\n";

        public Task NotifyChannelAsync(string channel, object message, CancellationToken token = default)
        {
            var frame = Frame("cmd." + message.GetType().Name, message);
            foreach (var subscription in _subscriptions.Values.Where(s => s.Channels.Contains(channel)))
                subscription.Queue.Writer.TryWrite(frame);
            return Task.CompletedTask;
        }

        public async Task SubscribeAsync(HttpContext ctx)
        {
            var query = ctx.Request.Query;
            var channels = (query["channels"].ToString() + "," + query["channel"]).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var id = Guid.NewGuid().ToString("N");
            var queue = Channel.CreateUnbounded<string>();
            _subscriptions[id] = (channels, queue);
            try
            {
                ctx.Response.ContentType = "text/event-stream; charset=utf-8";
                ctx.Response.Headers.CacheControl = "no-cache";
                queue.Writer.TryWrite(Frame("cmd.onConnect", new { id, channels = string.Join(",", channels) }));
                var aborted = ctx.RequestAborted;
                while (await queue.Reader.WaitToReadAsync(aborted))
                    while (queue.Reader.TryRead(out var frame))
                    {
                        await ctx.Response.WriteAsync(frame, aborted);
                        await ctx.Response.Body.FlushAsync(aborted);
                    }
            }
            catch (OperationCanceledException) { }
            finally
            {
                _subscriptions.TryRemove(id, out _);
            }
        }
    }
}
