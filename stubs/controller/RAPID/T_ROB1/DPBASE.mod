MODULE DPBASE(SYSMODULE)
  ! Internal data of the dispense process, written by the dispense instructions.
  RECORD dpintdata
    num eq_no; num bead_no; num gun1; num gun2; num gun3; num gun4; num gun5;
    num flow1; num flow1_type; num flow1_min; num flow1_max; num flow1_delay;
    num flow1_on; num flow1_off; num flow1_cc; num flow1_speed; num flow1_tcp;
    num flow1_sc; num flow1_corr;
    num flow2; num flow2_type; num flow2_min; num flow2_max; num flow2_cc;
    num flow2_corr;
  ENDRECORD

  PERS string int_dp_posname := "p20";
  PERS string cur_bead := "Door_seam";
  PERS num cur_equipment := 1;
  PERS dpintdata int_dp_data := [1, 2, 1, 1, 0, 0, 0, 80, 1, 0, 100, 0.02, 0, 0, 1, 500, 0, 1, 95,
                                 3, 1, 0, 6, 1, 110];
ENDMODULE
