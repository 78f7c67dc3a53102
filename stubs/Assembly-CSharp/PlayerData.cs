// Stand-in for the game's Assembly-CSharp.dll, which this machine lacks: only the shapes bag-size reads.
public class Inventory
{
    public string Name;
    public int Slots;

    public Inventory(string name, int slots)
    {
        Name = name;
        Slots = slots;
    }
}

public class PlayerData
{
    public int InventorySize { get; set; }

    public void Init()
    {
        new Inventory("inventory", 24);
    }

    public void PrepareForGame()
    {
        if (InventorySize < 24) InventorySize = 24;
    }
}
