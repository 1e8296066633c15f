using System;
using System.Threading;
using System.Threading.Tasks;
using Evtebex.CardReader;
using UnityEngine;

namespace Evtebex.CardReader.Example
{
    /// <summary>
    /// Plays Unity's part for a CardReaderManager on the port given as the first argument, printing
    /// one line per event, until a line or the end of standard input arrives.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var gameObject = new GameObject("CardReader");
            var manager = gameObject.AddComponent<CardReaderManager>();
            // A virtual port has no modem lines, so RTS and DTR stay off.
            manager.SerialOptions = new SerialDeviceOptions { PortName = args[0], RtsEnable = false, DtrEnable = false };
            CardReaderApi.OnConnected.AddListener(() => Console.WriteLine("connected"));
            CardReaderApi.OnDisconnected.AddListener(() => Console.WriteLine("disconnected"));
            CardReaderApi.OnStateChanged.AddListener(state => Console.WriteLine("state: " + state));
            CardReaderApi.OnCardReceived.AddListener(card => Console.WriteLine("card: " + card.CardType + " type " + card.CardTypeCode + " number " + card.CardNumber));
            CardReaderApi.OnError.AddListener(error => Console.WriteLine("error: " + error.Exception.Message));
            gameObject.SendMessage("Start");
            CardReaderApi.Open();

            var input = Task.Run(() => Console.ReadLine());
            while (!input.IsCompleted)
            {
                gameObject.SendMessage("Update");
                Thread.Sleep(20);
            }

            CardReaderApi.Close();
            for (var i = 0; i < 5; i++)
            {
                gameObject.SendMessage("Update");
                Thread.Sleep(20);
            }
            gameObject.SendMessage("OnApplicationQuit");
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}
