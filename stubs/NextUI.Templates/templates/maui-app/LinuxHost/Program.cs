Console.WriteLine("Hello from NextUIApp.Linux!");
