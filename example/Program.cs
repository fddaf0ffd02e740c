using System;

// Runs two small bodies through the interpreter and prints what they return.
class Program
{
	static void Main()
	{
		// ldarg 0; ldarg 1; add; neg
		byte[] body = { 0xFE, 0x09, 0, 0, 0xFE, 0x09, 1, 0, 0x58, 0x00, 0x65 };
		ValueAccessors interpreter = new ValueAccessors(typeof(Program).Module, body);
		Console.WriteLine("-(2 + 3) = " + interpreter.Execute(2, 3));
		Console.WriteLine("-(1.5 + 2.25) = " + interpreter.Execute(1.5, 2.25));

		// ldarg 0; ldarg 1; add.ovf; endfinally, with a catch clause around the add
		byte[] guarded = { 0xFE, 0x09, 0, 0, 0xFE, 0x09, 1, 0, 0x58, 0x02, 0xDC };
		ValueAccessors checkedAdd = new ValueAccessors(typeof(Program).Module, guarded);
		checkedAdd.AddExceptionClause(0, 0, 10);
		Console.WriteLine("int.MaxValue + 1 (checked) caught: " + checkedAdd.Execute(int.MaxValue, 1).GetType().Name);
	}
}
