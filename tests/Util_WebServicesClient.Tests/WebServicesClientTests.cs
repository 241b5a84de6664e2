/*
 * Exercises WebServicesClient end to end against a running service found through a WSDL URL. The
 * tests check loading, the description strings, invocation with argument conversion, data-object
 * property paths and the two argument collectors. Most tests start from Loaded, so they fail early
 * when the service cannot be loaded. Descriptions come back as comma-separated "name|TypeName"
 * pairs. Failures show up either as null results with a reason appended to Log, or as thrown
 * exceptions for property paths.
 */
using System;
using Xunit;

namespace WebServicesAbstractClient.Tests
{
    // Calls the library as a COM caller does, against the stand-in service of stubs/ (stubs/start).
    public class WebServicesClientTests
    {
        /// <summary>
        /// SHOP_WSDL_URL overrides the default local address; as a static readonly field it is read
        /// once, when the class is first used.
        /// </summary>
        static readonly string WsdlUrl =
            Environment.GetEnvironmentVariable("SHOP_WSDL_URL") ?? "http://127.0.0.1:8089/Shop.asmx?WSDL";

        /// <summary>
        /// Url must be set before Load is called; the assertion makes a test fail here, before its
        /// own checks, when loading produced no proxy.
        /// </summary>
        static WebServicesClient Loaded()
        {
            WebServicesClient client = new WebServicesClient();
            client.Url = WsdlUrl;
            client.Load();
            Assert.NotNull(client.Service);
            return client;
        }

        [Fact]
        public void LoadsTheServiceFromItsWsdl()
        {
            WebServicesClient client = new WebServicesClient();
            client.Url = WsdlUrl;
            client.IsDebugMode = true;
            client.Load();

            Assert.Equal("Shop", client.Service.GetType().Name);
            Assert.Contains("Compiling assembly", client.Log);
            Assert.Contains("Now ready to invoke", client.Log);
        }

        [Fact]
        public void LoadReportsAMissingOrUnreachableUrl()
        {
            WebServicesClient client = new WebServicesClient();
            // With no Url set, Load leaves Service null and writes exactly one CRLF-terminated
            // message to Log.
            client.Load();
            Assert.Null(client.Service);
            Assert.Equal("Not a url was specified \r\n", client.Log);

            // Reloading an already loaded client from an address with nothing expected to listen
            // shows that a failed Load sets Service back to null instead of keeping the earlier
            // proxy.
            client = Loaded();
            client.Url = "http://127.0.0.1:1/Shop.asmx?WSDL";
            client.Load();
            Assert.Null(client.Service);
            Assert.Contains("WebException", client.Log);
        }

        [Fact]
        public void DescribesTheService()
        {
            WebServicesClient client = Loaded();

            Assert.Equal("Add|Int32,Total|Decimal", client.GetMethodNames());
            Assert.Equal("item|Item,count|Int32", client.GetMethodParameterTypes("Total"));
            // An unknown method yields an empty string, whereas GetEnumValues on a non-enum type
            // yields null.
            Assert.Equal("", client.GetMethodParameterTypes("Nope"));

            Type[] types = client.GetAvailableTypes();
            Assert.Contains(types, t => t.Name == "Item");
            Assert.Contains(types, t => t.Name == "Size");
            Assert.True(client.IsTypeAvailableInService(client.Create("Price").GetType()));
            Assert.False(client.IsTypeAvailableInService(typeof(string)));

            // Enum members are listed as name|numeric value.
            Assert.Equal("Small|0,Medium|1,Large|2", client.GetEnumValues("Size"));
            Assert.Null(client.GetEnumValues("Item"));
        }

        [Fact]
        public void InvokesAnOperationWithConvertedArguments()
        {
            WebServicesClient client = Loaded();
            ArgumentList arguments = new ArgumentList();
            // The string "19" is converted to Int32 before the call, so 19 + 23 gives 42;
            // InvokeMethod takes the target object directly and converts "3" the same way.
            arguments.Push("19");
            arguments.Push(23);

            Assert.Equal(42, client.InvokeServiceMethod("Add", arguments.List));
            Assert.Equal(5, client.InvokeMethod(client.Service, "Add", new object[] { 2, "3" }));
        }

        [Fact]
        public void InvokeReportsAnUnknownMethodOrAWrongNumberOfArguments()
        {
            WebServicesClient client = Loaded();

            // InvokeServiceMethod reports an unknown name or a wrong argument count by returning
            // null and appending the reason to Log, not by throwing.
            Assert.Null(client.InvokeServiceMethod("Nope", new object[0]));
            Assert.Contains("No Such Method", client.Log);

            Assert.Null(client.InvokeServiceMethod("Add", new object[] { 1 }));
            Assert.Contains("Parameters number not match.", client.Log);
        }

        [Fact]
        public void CreatesAndDescribesDataObjects()
        {
            WebServicesClient client = Loaded();
            object item = client.Create("Item");

            Assert.Equal("Name|String,Size|Size,Price|Price", client.GetPropertyInfoForObject(item));
            // Property accessors appear as ordinary methods: the getter is listed with its return
            // type, and set_Price takes one parameter named value.
            Assert.Contains("get_Price|Price", client.GetMethodNamesForObject(item));
            Assert.Equal("value|Price", client.GetMethodParameterTypesForObject(item, "set_Price"));
            Assert.Null(client.Create("Nope"));
        }

        [Fact]
        public void PassesADataObjectToAnOperation()
        {
            WebServicesClient client = Loaded();
            object item = client.Create("Item");
            // A path starts with a segment for the root object, then property names. Price must
            // hold an object before Amount can be set through it, and "2.5" is converted to
            // decimal.
            client.SetPropertyValue(item, "item.Price", client.Create("Price"));
            client.SetPropertyValue(item, "item.Price.Amount", "2.5");

            Assert.Equal(2.5m, client.GetPropertyValue(item, "item.Price.Amount"));
            // The expected total of 10 is 2.5 × 4.
            Assert.Equal(10m, client.InvokeServiceMethod("Total", new object[] { item, 4 }));
        }

        [Fact]
        public void ReadsAndWritesTheProxyProperties()
        {
            WebServicesClient client = Loaded();
            // Proxy paths use the same form, rooted at the proxy's type name; "5000" is converted
            // to an Int32.
            client.SetServicePropertyValue("Shop.Timeout", "5000");

            Assert.Equal(5000, client.GetServicePropertyValue("Shop.Timeout"));
        }

        [Fact]
        public void PropertyPathsNameOnlyExistingProperties()
        {
            WebServicesClient client = Loaded();
            object item = client.Create("Item");

            // A missing property throws a plain Exception naming the property and the type lacking
            // it, whether it is the last or a middle segment.
            Exception last = Assert.Throws<Exception>(() => client.GetPropertyValue(item, "item.Nope"));
            Assert.Equal("Property 'Nope' does not exists in type 'Item'.", last.Message);
            Exception middle = Assert.Throws<Exception>(() => client.SetPropertyValue(item, "item.Nope.Amount", 1));
            Assert.Equal("Property 'Nope' does not exists in type 'Item'.", middle.Message);
        }

        [Fact]
        public void CollectsArguments()
        {
            ArgumentList arguments = new ArgumentList();
            arguments.Push(1);
            arguments.Push("a");
            Assert.Equal(new object[] { 1, "a" }, arguments.List);
            arguments.Clear();
            Assert.Empty(arguments.List);

            StringList strings = new StringList();
            // StringList stores the string form of each pushed value, unlike ArgumentList, which
            // keeps values as pushed.
            strings.Push(1);
            Assert.Equal(new object[] { "1" }, strings.List);
            strings.Clear();
            Assert.Empty(strings.List);
        }
    }
}
