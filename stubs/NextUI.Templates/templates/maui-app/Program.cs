Console.WriteLine("Hello from NextUIApp!");
