<%@ WebService Language="C#" Class="Shop" %>
// Stand-in for the SOAP web service that a caller points this library at (see the README):
// one operation on simple parameters, one on a complex type, a nested type and an enum.
using System.Web.Services;

public enum Size { Small, Medium, Large }

public class Price
{
    public decimal Amount;
    public string Currency;
}

public class Item
{
    public string Name;
    public Size Size;
    public Price Price;
}

[WebService(Namespace = "http://tempuri.org/")]
public class Shop : WebService
{
    [WebMethod]
    public int Add(int a, int b)
    {
        return a + b;
    }

    [WebMethod]
    public decimal Total(Item item, int count)
    {
        return item.Price.Amount * count;
    }
}
