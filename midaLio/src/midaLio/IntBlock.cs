namespace midaLio {
  internal struct IntBlock {
    internal int Part1;
    internal int Part2;
    internal int Part3;
    internal int Part4;
    internal int Part5;
    internal int Part6;
    internal int Part7;
    internal int Part8;
    internal int Part9;
    internal int Part10;
    internal IntBlock(params int[] parts) {
      this.Part1=parts[0];
      this.Part2=parts[1];
      this.Part3=parts[2];
      this.Part4=parts[3];
      this.Part5=parts[4];
      this.Part6=parts[5];
      this.Part7=parts[6];
      this.Part8=parts[7];
      this.Part9=parts[8];
      this.Part10=parts[9];
      }
    }
  }
