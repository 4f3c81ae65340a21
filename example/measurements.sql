Insert Into alcPMMeasurements (MSRMNTGID, MSRMNTProjGID, MSRMNTDescr, MSRMNTUnit, MSRMNTOwnerGID, MSRMNTColor, MSRMNTType, MSRMNTLabel)
    Select NEWID(), ProjGID, 'Trench north', 'm3', (Select UserGID From alcAMUsers Where UserCode = 'anna'), 0, 1, 'T1'
    From alcPMProjects Where ProjCode = 'B1';
GO
Insert Into alcPMMeasurementWPs (MSRMNTGID, ProjGID, WPGID, Value)
    Select MSRMNTGID, MSRMNTProjGID, WPGID, 12.5 From alcPMMeasurements, alcPMWPsInterfaceToPrjv
    Where MSRMNTLabel = 'T1' And prjvCostCode = '01.01';
GO
