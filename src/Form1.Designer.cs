namespace _quateVel { public partial class Form1 { } }
