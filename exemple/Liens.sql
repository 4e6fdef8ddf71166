-- Example site with one network of each kind on workstation 1 (README, "Serial, modem and USB
-- links"), each to its own panel stand-in: IP to 127.0.0.1:10001, serial on the port file COM3,
-- modem (any number; the port is found among COM1 to COM4, here COM1) asked to connect and to
-- collect events, USB device 7 (USB_PERIPHERIQUE_7). A C1P2FX panel (type 22) at bus address 1 on
-- each, and a C4Plus panel (type 16) at address 2 on the serial network, whose requests the bus
-- echoes.
INSERT INTO [Réseau] ([Réseau], [Libellé], [Type], [Argument], [Poste]) VALUES (1, 'Réseau IP', 2, '127.0.0.1-10001', 1);
GO
INSERT INTO [Réseau] ([Réseau], [Libellé], [Type], [Argument], [Poste]) VALUES (2, 'Réseau série', 1, 'COM3', 1);
GO
INSERT INTO [Réseau] ([Réseau], [Libellé], [Type], [Argument], [Poste], [DemandeConnexion], [ParamsModem]) VALUES (3, 'Réseau modem', 3, '0123456789', 1, 1, 2);
GO
INSERT INTO [Réseau] ([Réseau], [Libellé], [Type], [Argument], [Poste]) VALUES (4, 'Réseau USB', 4, '7', 1);
GO
INSERT INTO [Centrale] ([Centrale], [Libellé], [Réseau], [Adresse], [TypeCentrale]) VALUES (1, 'IP', 1, 1, 22);
GO
INSERT INTO [Centrale] ([Centrale], [Libellé], [Réseau], [Adresse], [TypeCentrale]) VALUES (2, 'Série C1', 2, 1, 22);
GO
INSERT INTO [Centrale] ([Centrale], [Libellé], [Réseau], [Adresse], [TypeCentrale]) VALUES (3, 'Série C4', 2, 2, 16);
GO
INSERT INTO [Centrale] ([Centrale], [Libellé], [Réseau], [Adresse], [TypeCentrale]) VALUES (4, 'Modem', 3, 1, 22);
GO
INSERT INTO [Centrale] ([Centrale], [Libellé], [Réseau], [Adresse], [TypeCentrale]) VALUES (5, 'USB', 4, 1, 22);
GO
INSERT INTO [ConfigurationXML] ([ConfigurationXML], [TraiterXML]) VALUES (1, 0);
GO
