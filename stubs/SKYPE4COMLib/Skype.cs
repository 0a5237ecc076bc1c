// Stands in for the Skype client's COM library SKYPE4COMLib, which needs the Skype client on Windows.
// It reads the signed-in account and its chats from the history file named by the environment variable
// SKYPE_HISTORY: one record a line (user, chat, member or message), fields split by tabs; README.md tells the format.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace SKYPE4COMLib
{
    public class Skype
    {
        private readonly User currentUser;
        private readonly List<Chat> chats = new List<Chat>();

        public Client Client { get; } = new Client();

        // Throws when SKYPE_HISTORY is unset or unreadable, as the real object does when Skype is not installed.
        public Skype()
        {
            string path = Environment.GetEnvironmentVariable("SKYPE_HISTORY")
                ?? throw new InvalidOperationException("SKYPE_HISTORY is not set");
            foreach (string line in File.ReadAllLines(path))
            {
                string[] f = line.Split(new[] { '\t' }, line.StartsWith("message\t") ? 4 : 3);
                switch (f[0])
                {
                    case "user": currentUser = new User { Handle = f[1], FullName = f[2] }; break;
                    case "chat": chats.Add(new Chat { Name = f[1], Description = f[2] }); break;
                    case "member": chats[chats.Count - 1].Members.Add(new User { Handle = f[1], FullName = f[2] }); break;
                    case "message":
                        chats[chats.Count - 1].Messages.Add(new ChatMessage
                        {
                            Timestamp = DateTime.ParseExact(f[1], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                            FromDisplayName = f[2],
                            Body = f[3]
                        });
                        break;
                }
            }
        }

        // The real ones need the running client.
        public User CurrentUser => Running(currentUser);
        public List<Chat> Chats => Running(chats);

        private T Running<T>(T value) =>
            Client.IsRunning ? value : throw new InvalidOperationException("The Skype client is not running");
    }

    public class Client
    {
        public bool IsRunning { get; private set; }

        public void Start(bool Minimized, bool Nosplash) => IsRunning = true;
    }

    public class User
    {
        public string Handle { get; set; }
        public string FullName { get; set; }
    }

    public class Chat
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public List<User> Members { get; } = new List<User>();
        public List<ChatMessage> Messages { get; } = new List<ChatMessage>();
    }

    public class ChatMessage
    {
        public DateTime Timestamp { get; set; }
        public string FromDisplayName { get; set; }
        public string Body { get; set; }
    }
}
