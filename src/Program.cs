/*
 * Exports each Skype chat through the SKYPE4COMLib COM library to a tab-separated text file in a
 * new numbered folder beside the executable. Main creates the folder and starts the client if it
 * is not running. For each chat it builds a file name from the sorted member names using
 * FileNamePart and writes the messages to that file in chunks. An error in one chat is printed and
 * the loop moves on; any other error ends the run after waiting for Enter.
 */
using System;
using System.Text;
using SKYPE4COMLib;
using System.Reflection;
using System.IO;
using System.Collections.Generic;

namespace SkypeHistoryExport
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                Console.WriteLine();
                Console.WriteLine("SkypeChatToTxt");
                Console.WriteLine();

                string BasePath = "";

                BasePath = Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName;
                BasePath = Path.GetDirectoryName(BasePath);
                BasePath = BasePath + "\\skype chat";

                int Cnt = 0;
                // Picks the first unused suffix, so if "skype chat 0" and "skype chat 1" exist,
                // Cnt ends at 2 and earlier exports are left alone.
                while (Directory.Exists(BasePath + " " + Cnt.ToString()))
                    ++Cnt;
                BasePath = BasePath + " " + Cnt.ToString();
                Directory.CreateDirectory(BasePath);

                Console.WriteLine("BasePath = " + BasePath);
                Console.WriteLine();

                Skype skype = new Skype();

                if (!skype.Client.IsRunning)
                    skype.Client.Start(true, true);

                string CurrentUser = skype.CurrentUser.FullName + " (" + skype.CurrentUser.Handle + ")";

                foreach (Chat chat in skype.Chats)
                {
                    try
                    {
                        string ChatName = chat.Name;
                        string ChatDescription = chat.Description;

                        // Sorted keys give the same file name for the same set of members; a
                        // duplicate key makes Add throw, and the per-chat catch then skips that
                        // chat.
                        SortedList<string, string> MembersList = new SortedList<string, string>();
                        foreach (User Member in chat.Members)
                            MembersList.Add(Member.FullName + " (" + Member.Handle + ")", null);

                        string ChatFile = "\\chat";
                        foreach (string Member in MembersList.Keys)
                            ChatFile = ChatFile + " " + FileNamePart(Member);
                        // With members "A (a)" and current user "B (b)", "\chat A (a) B (b)"
                        // becomes "\chat A (a) ", and the Trim below makes it "\chat A (a).txt".
                        ChatFile = ChatFile.Replace(FileNamePart(CurrentUser), "").Replace("  ", " ");

                        // The limit counts the leading backslash and applies before ".txt" is
                        // appended.
                        if (ChatFile.Length > 100)
                            ChatFile = ChatFile.Substring(0, 100);

                        ChatFile = ChatFile.Trim() + ".txt";

                        Console.WriteLine();
                        Console.WriteLine("Chat File = " + ChatFile);
                        Console.WriteLine("With " + chat.Messages.Count.ToString() + " Message(s)");

                        ChatFile = BasePath + ChatFile;

                        int MsgCnt = chat.Messages.Count;
                        // Cnt is reused here as the count of messages handled in this chat.
                        Cnt = 0;

                        StringBuilder MsgLog = new StringBuilder(21000);

                        foreach (ChatMessage Message in chat.Messages)
                        {
                            ++Cnt;
                            MsgLog.Append(Message.Timestamp + "\t" +
                                Message.FromDisplayName + "\t" +
                                Message.Body + "\r\n");
                            if (Cnt % 25 == 0)
                                Console.Write(".");
                            // Appends and resets the buffer once it passes 20000 characters, so a
                            // long chat is never held in memory all at once.
                            if (MsgLog.Length > 20000)
                            {
                                File.AppendAllText(ChatFile, MsgLog.ToString());
                                MsgLog = new StringBuilder(21000);
                                GC.Collect();
                            }
                            // With 2500 messages, Cnt 500 leaves 2000 and prints "2000"; at Cnt
                            // 1500 the remaining 1000 is not above 1000, so nothing prints.
                            if ((MsgCnt - Cnt) > 1000)
                                if ((MsgCnt - Cnt) % 1000 == 0)
                                {
                                    Console.WriteLine("");
                                    Console.Write((MsgCnt - Cnt).ToString() + " ");
                                }
                        }
                        // Writes whatever remains in the buffer; AppendAllText creates the file,
                        // so a chat with no messages still gets an empty file.
                        File.AppendAllText(ChatFile, MsgLog.ToString());

                        Console.WriteLine(" OK");

                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine();
                        Console.WriteLine("Error " + ex.Message);
                        Console.WriteLine();
                    };
                };

                Console.WriteLine("");
                Console.WriteLine("Done");
                Console.ReadLine();

            }
            catch (Exception ex)
            {
                Console.WriteLine("Skype COM object not installed: " + ex.Message);
                Console.ReadLine();
            };

        }

        // Replaces the characters a file name cannot hold, "/" among them, and the backslash with "_", so a
        // member's name stays part of one file name inside BasePath.
        static string FileNamePart(string Name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                Name = Name.Replace(c, '_');
            return Name.Replace('\\', '_');
        }
    }
}
