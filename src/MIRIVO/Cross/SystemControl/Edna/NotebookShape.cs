namespace MIRIVO.Cross.SystemControl.Edna
{
    /// <summary>
    /// The postures of the notebook.
    /// </summary>
    public enum NotebookShape
    {
        Closed,
        Laptop,
        Flat,
        Tent,
        Stand,
        Tablet
    }
}
