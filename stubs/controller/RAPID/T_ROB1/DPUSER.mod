MODULE DPUSER
  ! User data of the dispense process: the equipments and the global dry mode and flow corrections.
  RECORD equipdata
    string name;
    num flow1_max;
    num flow2_max;
  ENDRECORD

  PERS equipdata equipd{3} := [["Glue", 100, 6], ["Sealer", 250, 0], ["Spare", 0, 0]];
  PERS bool dp_dry := FALSE;
  PERS num dp_fl1_corr := 100;
  PERS num dp_fl2_corr := 100;
  PERS bool dp_fl_corr_en := FALSE;
ENDMODULE
