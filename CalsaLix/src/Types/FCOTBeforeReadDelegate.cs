namespace CalsaLix.Types
{
	/// <summary>
	/// Parameterless callback returning an object; AddRegister passes it to each local register.
	/// </summary>
	public delegate object FCOTBeforeReadDelegate();
}
