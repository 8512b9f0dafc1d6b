<?xml version="1.0" encoding="UTF-8"?>
<!-- Millewin's XSLT folder (host side): the NREs of a patient's specialist prescriptions for One Emergenza, as XSL-FO.
     The *128 elements (Code 128 barcode font text) are left out: the barcode font is not shipped. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:fo="http://www.w3.org/1999/XSL/Format">
  <xsl:template match="/OneEmergenza">
    <fo:root>
      <fo:layout-master-set>
        <fo:simple-page-master master-name="A4" page-height="29.7cm" page-width="21cm" margin="2cm">
          <fo:region-body/>
        </fo:simple-page-master>
      </fo:layout-master-set>
      <fo:page-sequence master-reference="A4">
        <fo:flow flow-name="xsl-region-body" font-family="Helvetica" font-size="12pt">
          <fo:block font-size="14pt" font-weight="bold" space-after="12pt">Prescrizioni specialistiche per One Emergenza</fo:block>
          <fo:block>Paziente: <xsl:value-of select="CFPaziente"/></fo:block>
          <fo:block space-after="12pt">Medico: <xsl:value-of select="CFMedico"/></fo:block>
          <xsl:for-each select="ElencoNre/Nre">
            <fo:block>NRE <xsl:value-of select="concat(Nre_1, Nre_2)"/> del <xsl:value-of select="Data"/></fo:block>
          </xsl:for-each>
        </fo:flow>
      </fo:page-sequence>
    </fo:root>
  </xsl:template>
</xsl:stylesheet>
