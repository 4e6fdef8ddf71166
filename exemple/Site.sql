
-- Example site for trying the service on this machine (README): one IP network on workstation 1
-- with a C1P2FX panel (type 22) at bus address 1, and a C4Plus panel (type 16) at address 2, both
-- reached through the panel stand-in on 127.0.0.1:10001.
INSERT INTO [Réseau] ([Réseau], [Libellé], [Type], [Argument], [Poste]) VALUES (1, 'Réseau IP', 2, '127.0.0.1-10001', 1);
GO
INSERT INTO [Centrale] ([Centrale], [Libellé], [Réseau], [Adresse], [TypeCentrale]) VALUES (1, 'Entrée', 1, 1, 22);
GO
INSERT INTO [Centrale] ([Centrale], [Libellé], [Réseau], [Adresse], [TypeCentrale]) VALUES (2, 'Parking', 1, 2, 16);
GO
INSERT INTO [ConfigurationXML] ([ConfigurationXML], [TraiterXML]) VALUES (1, 0);
GO
