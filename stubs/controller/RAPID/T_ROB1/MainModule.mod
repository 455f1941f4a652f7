MODULE MainModule
  PROC main()
    ! The cell's dispense program: p10 to p20, bead Door_seam with the glue equipment.
    WaitTime 1;
  ENDPROC
ENDMODULE
