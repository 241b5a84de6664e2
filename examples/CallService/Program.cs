using System;
using WebServicesAbstractClient;

// Does a COM caller's part: loads the service whose WSDL URL is the first argument,
// lists its methods and, when a method name and its arguments follow, invokes it.
class Program
{
    static void Main(string[] args)
    {
        WebServicesClient client = new WebServicesClient();
        client.IsDebugMode = true;
        // With no arguments this indexing throws IndexOutOfRangeException, so the WSDL URL is
        // required.
        client.Url = args[0];
        client.Load();
        Console.WriteLine(client.Log);
        Console.WriteLine(client.GetMethodNames());

        if (args.Length > 1)
        {
            Console.WriteLine(client.GetMethodParameterTypes(args[1]));
            ArgumentList list = new ArgumentList();
            // Arguments from the third on keep their order and go in as strings, left to the
            // client's conversion.
            for (int i = 2; i < args.Length; i++)
            {
                list.Push(args[i]);
            }
            Console.WriteLine(client.InvokeServiceMethod(args[1], list.List));
            // Invoke failures come back as null and are written to Log.
            Console.WriteLine(client.Log);
        }
    }
}
