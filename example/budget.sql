Create Table BudgetRecords (BudgetCode nvarchar(50), CostCode nvarchar(50), LevelNo int, CostDescription nvarchar(500), ItemUnitCode nvarchar(10));
GO
Insert Into BudgetRecords (BudgetCode, CostCode, LevelNo, CostDescription, ItemUnitCode) Values
    ('B1', '00', 1, 'Miller house', ''),
    ('B1', '01', 2, 'Earthworks', ''),
    ('B1', '01.01', 3, 'Excavation', 'm3'),
    ('B1', '01.02', 3, 'Backfill', 'm3'),
    ('B1', '02', 2, 'Concrete', ''),
    ('B1', '02.01', 3, 'Foundations', ''),
    ('B1', '02.01.01', 4, 'Footings', 'm3'),
    ('B1', '02.01.02', 4, 'Slab', 'm2'),
    ('B1', '02.02', 3, 'Columns', 'm3');
GO
