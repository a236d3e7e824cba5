Console.WriteLine("Hello from NextUIApp.WebHost!");
