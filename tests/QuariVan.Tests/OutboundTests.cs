using System.Text;
using RabbitMQ.Client;
using Xunit;

namespace QuariVan.Tests;

/// <summary>
/// C4 outbound commands, the notification path: MqOutboundMessageService on the FCTTM ingress (ISupportsOutboundNotifications),
/// OutboundNotificationBroker, DeviceConnectionRegistry and OutboundDispatchGuard. The polling path is taken by the family
/// tests (Tramigo, ElraTra G0, G500M, C32, Jimi, BlackRock); here the poll interval is long, so only a push can send.
/// </summary>
public class OutboundTests
{
    static byte[] U16(int v) => BitConverter.GetBytes((ushort)v);

    // TFP checksum: over every nibble but the last (the checksum's own), high nibbles doubled with their digits summed, modulo 16;
    // the checksum makes the whole come to 0.
    static byte Checksum(byte[] packet)
    {
        int sum = 0;
        for (int i = 0; i < packet.Length; i++)
        {
            int doubled = (packet[i] >> 4) * 2;
            sum += (doubled >> 4) + (doubled & 0xF) + (i < packet.Length - 1 ? packet[i] & 0xF : 0);
        }
        return (byte)((16 - sum % 16) % 16);
    }

    static byte[] Sealed(byte[] packet)
    {
        packet[^1] = Checksum(packet);
        return packet;
    }

    // Device frame with no messages: 10 | length | sequence << 20 | sender high | sender low | footer.
    static byte[] Frame(int seq, int high, int low) =>
        Sealed(new byte[] { 0x10 }.Concat(U16(12)).Concat(BitConverter.GetBytes((uint)(seq << 20 | high))).Concat(BitConverter.GetBytes(low)).Append((byte)0).ToArray());

    // Server packet: the device's first byte | length | payload | checksum byte.
    static byte[] Server(byte[] payload) => Sealed(new byte[] { 0x10, (byte)(payload.Length + 3) }.Concat(payload).Append((byte)0).ToArray());

    static byte[] Ack(int seq) => Server(new byte[] { 0 }.Concat(U16(seq << 4)).ToArray());

    static byte[] Command(string text) => Server(new byte[] { 0x10, (byte)text.Length }.Concat(Encoding.ASCII.GetBytes(text)).ToArray());

    static int Pending(string imei, string text) => (int)Db.Scalar(@"INSERT INTO ""OutboundSMS"" (""Destination"", ""MessageText"", ""Priority"", ""Status"", ""RetryNo"", ""DateCreated"")
        VALUES (@d, @m, 0, 0, 0, @t) RETURNING ""Msg_ID""", ("d", imei), ("m", text), ("t", DateTime.UtcNow));

    // Notifications on its own exchange (a test's own queue for Nemo), polling pools reloaded every three seconds.
    static Gateway Start(string exchange, params string[] families) => Gateway.Start(families, new()
    {
        ["mq_outbound_enabled"] = true, ["mq_outbound_hostname"] = "127.0.0.1", ["mq_outbound_user"] = "guest", ["mq_outbound_pass"] = "guest",
        ["mq_outbound_exchangename"] = exchange, ["OutboundPollIntervalSeconds"] = 3, ["mq_outbound_queue_nemo"] = exchange + ".nemo",
    });

    // Waits for the next `count` reloads of the polling pools, so what follows has about three seconds before the one after.
    static void AfterReload(Gateway gateway, int count = 1)
    {
        int Reloads() => gateway.Output.Split("outboundMessagesTimerCallback end").Length;
        int before = Reloads();
        for (int i = 0; i < 40 && Reloads() < before + count; i++) Thread.Sleep(100);
    }

    static bool Sent(int msgId) => Db.WaitRows(@"SELECT 1 FROM ""OutboundSMS"" WHERE ""Msg_ID"" = @m AND ""Status"" = 4 AND ""DateSent"" IS NOT NULL", 1, 5000, ("m", msgId)).Count == 1;

    [Fact]
    public void Notification_PushesThePendingCommandOntoTheOpenSocketOnce_OrQueuesItForTheNextFrame()
    {
        string exchange = "quarivan.outbound." + Guid.NewGuid().ToString("N")[..8];
        using var rabbit = new ConnectionFactory { HostName = "127.0.0.1", UserName = "guest", Password = "guest" }.CreateConnection();
        using var channel = rabbit.CreateModel();
        void Notify(int msgId) => channel.BasicPublish(exchange, "", null, Encoding.UTF8.GetBytes($"{{\"model\":\"OutboundMessagePending\",\"outboundMessageId\":{msgId}}}"));
        try
        {
            using var gateway = Start(exchange, "FCTTM");
            using var tap = new MqTap();
            using var device = new Device(gateway.Port("FCTTM"));
            int high = Random.Shared.Next(100_000, 1_000_000), low = Random.Shared.Next(100_000_000, 1_000_000_000);
            device.Send(Frame(1, high, low));
            Assert.Equal(Ack(1), device.Receive(6));

            // Loaded into the pool by a reload, then notified: pushed down the registered connection with no frame to wait for,
            // marked sent and published.
            int msgId = Pending($"{high:D6}{low:D9}", "STATUS");
            AfterReload(gateway);
            Notify(msgId);
            Assert.Equal(Command("STATUS"), device.Receive(Command("STATUS").Length, 2000));
            Assert.True(Sent(msgId));
            Assert.Single(tap.WaitFor(m => m.Body.Contains("\"model\":\"OutboundCommand\"") && m.Body.Contains($"\"outboundCommandId\":{msgId},")));

            // Never twice: neither the same notification again nor the device's next frame (the pool copy) sends it once more.
            Notify(msgId);
            device.Send(Frame(2, high, low));
            Assert.Equal(Ack(2), device.Receive(100, 1500));

            // A device without an open connection, notified between two reloads: the command waits in the pool and follows
            // the ack of that device's first frame.
            int high2 = Random.Shared.Next(100_000, 1_000_000);
            AfterReload(gateway);
            int queued = Pending($"{high2:D6}{low:D9}", "RESET");
            Notify(queued);
            Thread.Sleep(300);
            using var later = new Device(gateway.Port("FCTTM"));
            later.Send(Frame(1, high2, low));
            Assert.Equal(Ack(1).Concat(Command("RESET")), later.Receive(6 + Command("RESET").Length, 2000));
            Assert.True(Sent(queued));
        }
        finally
        {
            channel.ExchangeDelete(exchange);
        }
    }

    [Fact]
    public void Notification_WithFcttmAndNemoInOneProcess_PushesTheCommandOnce()
    {
        string exchange = "quarivan.outbound." + Guid.NewGuid().ToString("N")[..8];
        using var rabbit = new ConnectionFactory { HostName = "127.0.0.1", UserName = "guest", Password = "guest" }.CreateConnection();
        using var channel = rabbit.CreateModel();
        try
        {
            using var gateway = Start(exchange, "FCTTM", "Nemo");
            using var device = new Device(gateway.Port("FCTTM"));
            int high = Random.Shared.Next(100_000, 1_000_000), low = Random.Shared.Next(100_000_000, 1_000_000_000);
            device.Send(Frame(1, high, low));
            Assert.Equal(Ack(1), device.Receive(6));

            // Both pools hold the command; Nemo's service alone is notified and pushes it down the FCTTM connection.
            int msgId = Pending($"{high:D6}{low:D9}", "STATUS");
            AfterReload(gateway, 2);
            channel.BasicPublish("", exchange + ".nemo", null, Encoding.UTF8.GetBytes($"{{\"model\":\"OutboundMessagePending\",\"outboundMessageId\":{msgId}}}"));
            Assert.Equal(Command("STATUS"), device.Receive(Command("STATUS").Length, 2000));
            Assert.True(Sent(msgId));

            // The FCTTM pool's copy is not sent after the next frame's ack.
            device.Send(Frame(2, high, low));
            Assert.Equal(Ack(2), device.Receive(100, 1500));
        }
        finally
        {
            channel.ExchangeDelete(exchange);
        }
    }
}
